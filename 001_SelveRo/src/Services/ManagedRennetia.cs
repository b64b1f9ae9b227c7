/*
 * Guards the managed Rennetia launch path. It checks that a runtime folder holds the expected
 * content for five named files and appends the launcher-chosen game path to login commands. It
 * also builds the host process start info, re-running the runtime check before returning it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
namespace SelveRo.Services;
public static class ManagedRennetia
{
 /// <summary>
 /// Keys are file names inside the runtime folder. Values are compared with Hash output by ordinal
 /// string inequality, so their letter case must match.
 /// </summary>
 public static readonly IReadOnlyDictionary<string,string> Hashes=new Dictionary<string,string>{["Rennetia.exe"]="F967043BAC59E7E5542F9709E1C58B77CB5AC55BCE116ECB91726FD253A37BAD",["Hook.dll"]="87704975D74B1AA83B2D85DFD8E400F29E870C8380F2A24790EB9E2186D9A541",["pol.exe"]="4BA106C57B7F3094BB636967DBD12091E5CB4980EDA161EE281FA342541737CF",["LegendarySandbox.dll"]="081A160354F2CC4C29F3AF384B1662EB400ECB82EF7DFB2CAADC294AFC1177AE",["LegendaryRennetiaHost.exe"]="B71EED257FD50644A711F3ABDCB4D08A09E7333F65023D1F91C2EC0680984009"};
 /// <summary>
 /// A blank path is never managed; otherwise the folder counts only when its marker file exists.
 /// </summary>
 public static bool IsManaged(string game)=>!string.IsNullOrWhiteSpace(game)&&File.Exists(Path.Combine(game,".legendary-client.json"));
 public static void Validate(string runtime)
 {
  if(string.IsNullOrWhiteSpace(runtime))throw new IOException("Set up the separate Legendary Rennetia runtime first.");
  // Ancestry is checked for the folder and for each file before existence and hash, so the first
  // failing file aborts with its name.
  ManagedClient.CheckAncestry(runtime);foreach(var item in Hashes){string file=Path.Combine(runtime,item.Key);ManagedClient.CheckAncestry(file);if(!File.Exists(file)||FrozenClientRestore.Hash(file)!=item.Value)throw new IOException("The verified Rennetia runtime is missing or changed ("+item.Key+"). Run setup with the tested package.");}
 }
 /// <summary>
 /// A command already naming --game-path, as a word or with "=", is refused. Otherwise the full
 /// path is appended with trailing slashes trimmed, so C:\Game\ becomes --game-path "C:\Game".
 /// </summary>
 public static string Command(string command,string game){if(Regex.IsMatch(command,@"(^|\s)--game-path(\s|=|$)"))throw new IOException("The managed game directory is selected by the launcher, not custom login arguments.");return command+" --game-path \""+Path.GetFullPath(game).TrimEnd('\\','/')+"\"";}
 /// <summary>
 /// Region, Steam and window flags are fixed. The game folder reaches the host through an
 /// environment variable rather than through arguments.
 /// </summary>
 public static System.Diagnostics.ProcessStartInfo StartInfo(string runtime,string game,string profile){Validate(runtime);var s=new System.Diagnostics.ProcessStartInfo(Path.Combine(runtime,"LegendaryRennetiaHost.exe")){WorkingDirectory=runtime,UseShellExecute=false};foreach(var a in new[]{"-p",profile,"--region","US","--no-steam","--hide"})s.ArgumentList.Add(a);s.Environment["LEGENDARY_MANAGED_GAME"]=Path.GetFullPath(game);return s;}
}
