/*
 * Restores a bundled client runtime from a zip checked against a JSON manifest, then drives full
 * preparation of the separate managed game copy. The repair validates manifest and archive, keeps
 * preserved files that already have content, and passes the rest to UpdateTransaction.ApplyAsync.
 * PrepareAsync runs that repair and validates the runtime for the chosen client. It then locates
 * XIPivot and the loader, reuses or prepares the game copy, sets up overlays and finally writes
 * the chosen paths into settings. SelectLocalPaths only points settings at an install's runtime
 * folders without checking them.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SelveRo.Models;
namespace SelveRo.Services;
public static class ManagedRuntime
{
    /// <summary>
    /// Manifest and zip come from packaged/runtimes under the app folder, named by kind, for
    /// example Ashita.json and Ashita.zip.
    /// </summary>
    public static Task RepairAsync(string kind, string destination, IProgress<string>? progress, CancellationToken ct) => RepairAsync(Path.Combine(AppContext.BaseDirectory, "packaged", "runtimes", kind + ".json"), Path.Combine(AppContext.BaseDirectory, "packaged", "runtimes", kind + ".zip"), kind, destination, progress, ct);
public static async Task RepairAsync(string manifestPath, string zipPath, string kind, string destination, IProgress<string>? progress, CancellationToken ct)
{
 // Repair is skipped only when both files are absent. If just one exists, the read or the open
 // below fails.
 if(!File.Exists(manifestPath)&&!File.Exists(zipPath))return;
 var manifest=JsonSerializer.Deserialize<RuntimeManifest>(await File.ReadAllTextAsync(manifestPath, ct)) ?? throw new IOException("Missing runtime repair manifest.");
 // Schema must be 1 and the client must equal kind; an empty file list is refused.
 if(manifest.Schema!=1||manifest.Client!=kind||manifest.Files.Count==0)throw new IOException("Invalid runtime repair manifest.");
 // Manifest entries become UpdateFile records so the shared transaction validator and applier can
 // handle them.
 var expected=manifest.Files.Select(f=>new UpdateFile{Path=f.Path,Sha256=f.Sha256,Size=f.Size}).ToArray(); UpdateTransaction.Validate(expected, destination);
 using var zip=ZipFile.OpenRead(zipPath);
 // Folder entries are dropped and names are keyed case-insensitively, so two names differing only
 // in case make ToDictionary throw.
 var entries=zip.Entries.Where(e=>!e.FullName.EndsWith('/')).ToDictionary(e=>e.FullName,e=>e,StringComparer.OrdinalIgnoreCase);
 // The archive must hold exactly the manifest's files, each with its declared uncompressed size
 // and none over 128 MiB.
 if(entries.Count!=expected.Length||expected.Any(f=>!entries.ContainsKey(f.Path)||entries[f.Path].Length!=f.Size||f.Size>128L*1024*1024)) throw new IOException("The bundled runtime repair archive does not match its manifest.");
 // Index i lines up with manifest.Files because expected was built by Select in the same order. A
 // PreserveExisting file is skipped only if it exists at the destination and is non-empty.
 var required=expected.Where((f,i)=>!manifest.Files[i].PreserveExisting||!File.Exists(UpdateTransaction.SafePath(destination,f.Path))||new FileInfo(UpdateTransaction.SafePath(destination,f.Path)).Length==0).ToArray();
 // Each entry is buffered in memory and rejected once it would pass its manifest size, so a
 // misleading entry cannot grow the buffer without limit.
 await UpdateTransaction.ApplyAsync(destination, required, async(f,token)=>{using var input=entries[f.Path].Open(); using var output=new MemoryStream(); var b=new byte[65536];int n;while((n=await input.ReadAsync(b,token))>0){if(output.Length+n>f.Size)throw new IOException("Runtime file exceeds its declared size.");output.Write(b,0,n);} return output.ToArray(); }, progress, ct);
}}
public static class ManagedSetupService
{
 /// <summary>
 /// For install folder D:\L the runtimes are D:\L\local-data\runtime\Rennetia and ...\Ashita. The
 /// Rennetia loader is pol.exe there, while Ashita's sits under ffxi-bootmod, and a null prepared
 /// game clears FfxiPath.
 /// </summary>
 public static void SelectLocalPaths(AppSettings settings, string installDirectory, string? preparedGame){var local=Path.Combine(Path.GetFullPath(installDirectory),"local-data","runtime");settings.FfxiPath=preparedGame??"";settings.AshitaPath=Path.Combine(local,"Ashita");settings.RennetiaPath=Path.Combine(local,"Rennetia");bool rennetia=settings.ClientKind=="Rennetia";var selected=rennetia?settings.RennetiaPath:settings.AshitaPath;settings.XiPivotPath=XiPivotService.Find(rennetia?"Rennetia":"Ashita",selected)??"";settings.XiloaderPath=rennetia?Path.Combine(selected,"pol.exe"):Path.Combine(selected,"ffxi-bootmod","pol.exe");}
 public static async Task PrepareAsync(AppSettings settings, IProgress<string>? progress=null, CancellationToken ct=default, bool verifyGame=true)
 {
 if(!ManagedClient.SetupAvailable)throw new IOException("This launcher package does not contain a separate game setup source.");
 if(ExpertStarsCompatibility.GameRunning())throw new IOException("Close game windows before preparing the separate Legendary copy.");
 // Any kind other than Rennetia is treated as Ashita.
 string kind=settings.ClientKind=="Rennetia"?"Rennetia":"Ashita";
 // Here the runtime sits under the application folder itself, not under a passed install folder as
 // in SelectLocalPaths.
 string client=Path.Combine(AppContext.BaseDirectory,"local-data","runtime",kind);
 ManagedClient.CheckAncestry(client);
 // Repair runs first so a damaged runtime is restored from the bundle before validation. Rennetia
 // then gets hash checks, while Ashita gets core, registry-root and isolation checks.
 await ManagedRuntime.RepairAsync(kind,client,progress,ct);ManagedNativeRuntime.Validate(kind,client);if(kind=="Rennetia")ManagedRennetia.Validate(client);else { ExpertStarsCompatibility.ValidateCore(client); ManagedAshita.RepairRegistryRoot(client); ManagedAshita.ValidateIsolationFiles(client); }
 string pivot=XiPivotService.Find(kind,client)??throw new IOException("The separate runtime is missing XIPivot. Repair the Legendary setup package.");
 string loader=kind=="Rennetia"?Path.Combine(client,"pol.exe"):Path.Combine(client,"ffxi-bootmod","pol.exe");
 if(!File.Exists(loader))throw new IOException("The separate runtime is missing its game loader. Repair the Legendary setup package.");
 if(kind=="Ashita"&&!ClientInstallService.IsServerCompatible(loader))throw new IOException("The separate Ashita loader is incompatible. Repair the Legendary setup package.");
 // With verifyGame set, the current copy is ignored and a fresh prepare always runs. Otherwise the
 // current copy is kept only if it passes policy and inspects as current.
 string? game = verifyGame ? null : ManagedClient.Current();
 if (game != null) { ManagedLaunchPolicy.Validate(kind,game,client,ManagedClient.ManifestPath,ManagedClient.Root,true); if(ClientFreeze.Inspect(game).Kind!=ClientFreeze.Kind.Current) game=null; }
 if(game==null)game=await ManagedClient.PrepareAsync(progress,ct);
 // Policy is checked again on the chosen copy before boot, addons and overlays are touched.
 ManagedLaunchPolicy.Validate(kind,game,client,ManagedClient.ManifestPath,ManagedClient.Root,true); XiPivotService.EnableBoot(kind,client);new AddonService().EnsureRequired(kind,client);
 XiPivotService.PrepareLegendaryOverlay(kind,pivot);XiPivotService.SeedLegendaryOverlay(kind,pivot,game);ItemDatGuard.ApplyAfterOverlayWrite(kind,game,client,XiPivotService.OverlayDirectory(kind,pivot),true);
 // Settings change only here, after every step succeeded, so any thrown error leaves them as they
 // were.
 settings.ClientKind=kind;settings.FfxiPath=game;if(kind=="Rennetia")settings.RennetiaPath=client;else settings.AshitaPath=client;settings.XiloaderPath=loader;settings.XiPivotPath=pivot;settings.WelcomeSeen=true;settings.ManageMyOwnClient=true;
}}
