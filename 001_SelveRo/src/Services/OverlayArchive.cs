/*
 * Installs a user-supplied texture overlay zip into the XIPivot DAT tree as a named pack and
 * enables it. InstallAsync screens every entry for path, duplicate, link and size problems, picks
 * a single pack prefix and checks free space. It reads each DAT fully with CRC verification to
 * learn its size and SHA-256, and backs up differing files already in place. UpdateTransaction
 * then writes the files, rereading each entry through the same verified reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SelveRo.Models;
namespace SelveRo.Services;
public static class OverlayArchive
{
 /// <summary>
 /// "Pack/ROM2/13/57.DAT" gives prefix Pack and dat ROM2/13/57.DAT, while "ROM/1/2.DAT" gives an
 /// empty prefix.
 /// </summary>
 static readonly Regex DatPath=new(@"^(?:(?<prefix>.+)/)?(?<dat>ROM[0-9]*/[0-9]+/[0-9]+\.DAT)$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
 /// <summary>
 /// Reflected CRC-32 lookup table for polynomial 0xEDB88320, the checksum zip entries record.
 /// </summary>
 static readonly uint[] CrcTable=Enumerable.Range(0,256).Select(value=>{uint c=(uint)value;for(int i=0;i<8;i++)c=(c&1)!=0?(c>>1)^0xEDB88320:c>>1;return c;}).ToArray();
 public static async Task InstallAsync(string kind,string pivot,string id,string zipPath,IProgress<string>? progress,CancellationToken ct)
 {
  ct.ThrowIfCancellationRequested();
  if(kind!="Ashita"&&kind!="Rennetia")throw new IOException("Unknown client.");
  // The id becomes a folder name: 1 to 80 letters, digits, spaces, underscores or hyphens,
  // starting with a letter or digit, and never "legendary" in any case.
  if(!Regex.IsMatch(id,@"^[A-Za-z0-9][A-Za-z0-9 _-]{0,79}$")||id.Equals("legendary",StringComparison.OrdinalIgnoreCase))throw new IOException("Select an optional overlay pack.");
  if(OverlayHealth.GameLooksRunning())throw new IOException("Close all game windows before installing an overlay pack.");
  XiPivotService.ValidateOverlaySettings(kind,pivot);var dats=XiPivotService.DatsRoot(kind,pivot);var destination=UpdateTransaction.SafePath(dats,id);
  // Refuses to write into a folder that looks like a full game install.
  if(File.Exists(Path.Combine(destination,"FFXiMain.dll"))||File.Exists(Path.Combine(destination,"FFXi.dll")))throw new IOException("That overlay folder contains a game installation. Its files were preserved.");
  using var archive=ZipFile.OpenRead(zipPath);if(archive.Entries.Count>200000)throw new IOException("The pack contains too many archive entries.");
  var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  var candidates=new List<(string Prefix,string Dat,ZipArchiveEntry Entry)>();
  // Every entry, including ones later skipped, is path-checked against the destination and checked
  // for duplicates. A Unix symlink type in the upper attribute bits or a reparse-point flag
  // rejects the whole pack. Matching DAT entries must be 1 byte to 128 MiB.
  foreach(var entry in archive.Entries){ct.ThrowIfCancellationRequested();var relative=entry.FullName.Replace('\\','/').TrimEnd('/');if(relative.Length==0)continue;ManagedClient.SafePath(destination,relative);if(!paths.Add(relative))throw new IOException("The pack contains duplicate archive paths.");const int FileTypeMask=61440;const int SymbolicLink=40960;if(((entry.ExternalAttributes>>16)&FileTypeMask)==SymbolicLink||(entry.ExternalAttributes&(int)FileAttributes.ReparsePoint)!=0)throw new IOException("Linked archive entries are not supported.");if(entry.FullName.EndsWith('/')||entry.FullName.EndsWith('\\'))continue;var match=DatPath.Match(relative);if(!match.Success)continue;if(entry.Length<=0||entry.Length>134217728)throw new IOException("The pack contains an empty or oversized DAT file.");candidates.Add((match.Groups["prefix"].Value,match.Groups["dat"].Value,entry));}
  if(candidates.Count==0)throw new IOException("This ZIP has no ROM folder with numbered DAT files. Select the author's texture pack ZIP.");
  var prefixes=candidates.Select(c=>c.Prefix).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
  string selected;
  // With one prefix it is taken as is; otherwise exactly one prefix whose last folder name has the
  // same Key as id is accepted.
  if(prefixes.Length==1)selected=prefixes[0];
  else{var matching=prefixes.Where(prefix=>OverlayPackService.Key(Path.GetFileName(prefix))==OverlayPackService.Key(id)).ToArray();if(matching.Length!=1)throw new IOException("This ZIP contains several different overlay packs. Select a ZIP containing just the pack you want.");selected=matching[0];}
  var entries=candidates.Where(c=>c.Prefix.Equals(selected,StringComparison.OrdinalIgnoreCase)).ToDictionary(c=>c.Dat,c=>c.Entry,StringComparer.OrdinalIgnoreCase);
  // Total uncompressed DAT size is capped at 80 GiB.
  long unpacked=entries.Values.Sum(e=>e.Length);if(unpacked>80L*1024*1024*1024)throw new IOException("The unpacked overlay is too large.");
  long existing=0;foreach(var path in entries.Keys){string destinationFile=UpdateTransaction.SafePath(destination,path);if(File.Exists(destinationFile))existing=checked(existing+new FileInfo(destinationFile).Length);}
  // Room is requested for twice the new bytes plus twice the bytes already at those paths, so 1
  // GiB new over 0.5 GiB existing needs 3 GiB.
  StoragePreflight.Ensure([(destination,checked(unpacked*2+existing*2))]);
  var files=new List<UpdateFile>();
  // Progress is reported every 100 files. Each DAT is read here only for size and SHA-256, and
  // read again when applied.
  foreach(var item in entries){if(files.Count%100==0)progress?.Report($"Checking {id}: {files.Count:N0} / {entries.Count:N0} DAT files…");var bytes=await ReadVerifiedAsync(item.Value,ct);files.Add(new UpdateFile{Path=item.Key,Size=bytes.Length,Sha256=Convert.ToHexString(SHA256.HashData(bytes))});}
  string? backup=null;
  // Only existing files with a different hash are copied, into one fresh backup folder per install
  // named from id plus a GUID. Each copy is rehashed against its source.
  foreach(var file in files){ct.ThrowIfCancellationRequested();string output=UpdateTransaction.SafePath(destination,file.Path);if(File.Exists(output)&&UpdateTransaction.Hash(output)!=file.Sha256){backup??=UpdateTransaction.SafePath(Path.Combine(dats,".legendary-overlay-backups"),id+"-"+Guid.NewGuid().ToString("N"));var backupFile=UpdateTransaction.SafePath(backup,file.Path);Directory.CreateDirectory(Path.GetDirectoryName(backupFile)!);File.Copy(output,backupFile);if(UpdateTransaction.Hash(output)!=UpdateTransaction.Hash(backupFile))throw new IOException("Could not verify the original overlay backup.");}}
  // The callback aborts at the first file if the game has started since the earlier check.
  await UpdateTransaction.ApplyAsync(destination,files,(file,token)=>ReadVerifiedAsync(entries[file.Path],token),progress,ct,index=>{ if(index==0&&OverlayHealth.GameLooksRunning())throw new IOException("Close game windows and retry the overlay installation.");});
  XiPivotService.SetOverlayEnabled(kind,pivot,id,true,true);
  progress?.Report(id+" installed and enabled. Launch the game again to apply it."+(backup==null?"":" Previous overwritten files were backed up."));
 }
 static async Task<byte[]> ReadVerifiedAsync(ZipArchiveEntry entry,CancellationToken ct)
 {
  // Capacity comes from the declared length, already limited for DAT entries, and crc starts at
  // all ones as CRC-32 requires.
  using var input=entry.Open();using var output=new MemoryStream((int)entry.Length);var buffer=new byte[65536];uint crc=uint.MaxValue;int n;
  while((n=await input.ReadAsync(buffer,ct))!=0)
  {
   if(output.Length+n>entry.Length)throw new IOException("An overlay DAT exceeds its declared size.");
   // Table-driven CRC-32 update, one byte at a time.
   for(int i=0;i<n;i++)crc=CrcTable[(int)((crc^buffer[i])&0xFF)]^(crc>>8);
   output.Write(buffer,0,n);
  }
  // A short read, or a final inverted CRC that differs from the zip's recorded Crc32, fails the
  // entry.
  if(output.Length!=entry.Length||(crc^0xFFFFFFFF)!=entry.Crc32)throw new IOException("The downloaded pack is incomplete or damaged. Download it again before installing.");
  return output.ToArray();
 }
}
