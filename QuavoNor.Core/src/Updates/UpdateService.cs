/*
 * Finds, downloads and installs add-on updates in two phases. UpdateClient.Check compares the
 * remote manifest version with the installed one. Stage downloads and verifies the files in a
 * temporary folder, then moves it to pending in one step. Later, UpdateInstaller.Apply copies
 * pending into the plugin folder under a journal, with a backup. Recover reads that journal and
 * either rolls back or cleans up, so an interrupted install is finished on the next Apply.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace QuavoNor.DraftBridge.Updates;
public sealed record UpdateOffer(UpdateRelease Release){}
public sealed class UpdateClient
{
 readonly HttpClient http;
 public UpdateClient(HttpClient http)=>this.http=http;
 public async Task<UpdateOffer?> Check(string installed,CancellationToken token)
 {
  // The ticks query parameter makes each check a distinct URL. The manifest is capped at 16384
  // bytes, and an offer is returned only for a strictly newer version.
  var latest=JsonSerializer.Deserialize<UpdateRelease>(await Fetch("/mods/quavonor/latest.json?check="+DateTime.UtcNow.Ticks,16384,token).ConfigureAwait(false),UpdateRelease.Json)??throw new InvalidDataException("invalid_update_manifest");latest.Validate();return UpdateRelease.ParseVersion(latest.Version)>UpdateRelease.ParseVersion(installed)?new(latest):null;
 }
 public async Task Stage(UpdateOffer offer,string bepinexRoot,CancellationToken token)
 {
  // Only one update may be staged at a time; an existing pending folder makes Stage throw.
  offer.Release.Validate();var storage=UpdateInstaller.Storage(bepinexRoot);Directory.CreateDirectory(storage);var pending=Path.Combine(storage,"pending");if(Directory.Exists(pending))throw new InvalidOperationException("update_already_pending");var temp=Path.Combine(storage,"download-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);
  try
  {
   foreach(var file in offer.Release.Files)await File.WriteAllBytesAsync(Path.Combine(temp,file.Name),await Fetch("/mods/quavonor/"+offer.Release.Version+"/"+file.Name,file.Size,token).ConfigureAwait(false),token).ConfigureAwait(false);
   // The folder is renamed to pending only after every file is verified and the manifest is
   // written, so pending never holds a partial download. The finally block removes the temp folder
   // when the move did not happen.
   offer.Release.Verify(temp);await File.WriteAllTextAsync(Path.Combine(temp,"manifest.json"),JsonSerializer.Serialize(offer.Release,UpdateRelease.Json),token).ConfigureAwait(false);token.ThrowIfCancellationRequested();Directory.Move(temp,pending);
  }
  finally{if(Directory.Exists(temp))Directory.Delete(temp,true);}
 }
 async Task<byte[]> Fetch(string path,long limit,CancellationToken token)
 {
  // Hosts are tried in order. A failed status, an HTTP error or the 30-second per-host timeout
  // moves on to the next host. Cancellation by the caller and oversize responses are not caught
  // and end the whole fetch.
  foreach(var host in await PluginEndpoint.Hosts(token).ConfigureAwait(false))try
  {
   using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(30));using var response=await http.GetAsync(host+path,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false);if(!response.IsSuccessStatusCode)continue;
   // The size limit is checked against the declared length and again while reading, since the
   // header can be absent.
   if(response.Content.Headers.ContentLength>limit)throw new InvalidDataException("update_response_too_large");await using var input=await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);using var output=new MemoryStream();var buffer=new byte[8192];int read;while((read=await input.ReadAsync(buffer.AsMemory(),timeout.Token).ConfigureAwait(false))>0){if(output.Length+read>limit)throw new InvalidDataException("update_response_too_large");output.Write(buffer,0,read);}return output.ToArray();
  }catch(HttpRequestException){}catch(OperationCanceledException) when(!token.IsCancellationRequested){}
  throw new IOException("update_servers_unavailable");
 }
}
public static class UpdateInstaller
{
 public const string BootstrapFile="QuavoNor.Updater.dll";
 public static string Storage(string bepinexRoot)=>Path.Combine(bepinexRoot,"QuavoNorUpdates");
 public static string Target(string bepinexRoot)=>Path.Combine(bepinexRoot,"plugins","QuavoNor");
 public static bool Apply(string bepinexRoot,Action<int>? afterWrite=null)
 {
  // Recover runs first so an interrupted earlier install is rolled back or completed before
  // pending is looked at; with nothing pending, Apply returns false.
  var storage=Storage(bepinexRoot);var target=Target(bepinexRoot);var pending=Path.Combine(storage,"pending");var journalPath=Path.Combine(storage,"transaction.json");Recover(storage,target,pending,journalPath);if(!Directory.Exists(pending))return false;
  var release=JsonSerializer.Deserialize<UpdateRelease>(File.ReadAllText(Path.Combine(pending,"manifest.json")),UpdateRelease.Json)??throw new InvalidDataException("missing_update_manifest");release.Verify(pending);Directory.CreateDirectory(target);var backup="backup-"+Guid.NewGuid().ToString("N");var backupPath=Path.Combine(storage,backup);Directory.CreateDirectory(backupPath);
  // Existed records which files were present before, so a rollback can delete files the update
  // added.
  var existed=UpdateRelease.Names.Select(name=>File.Exists(Path.Combine(target,name))).ToArray();for(int i=0;i<UpdateRelease.Names.Length;i++)if(existed[i])File.Copy(Path.Combine(target,UpdateRelease.Names[i]),Path.Combine(backupPath,UpdateRelease.Names[i]));
  // The journal is written before any file in the target changes; a crash after this point is
  // undone by the next Recover.
  var journal=new Journal(backup,existed,false);WriteJournal(journalPath,journal);
  try
  {
   for(int i=0;i<UpdateRelease.Names.Length;i++){var name=UpdateRelease.Names[i];Replace(Path.Combine(pending,name),Path.Combine(target,name));afterWrite?.Invoke(i);}
   // Only after the installed files verify is the journal marked committed, which makes Recover
   // delete pending instead of restoring the backup.
   release.Verify(target);WriteJournal(journalPath,journal with{Committed=true});
  }
  catch
  {
   // Restores the backup and removes the journal, then rethrows the original error.
   Recover(storage,target,pending,journalPath);throw;
  }
  Recover(storage,target,pending,journalPath);return true;
 }
 /// <summary>
 /// Writes to a sibling temp file and then moves it over the target, so the target is never left
 /// half-written.
 /// </summary>
 static void Replace(string source,string target){var temp=target+".update-tmp";File.Copy(source,temp,true);File.Move(temp,target,true);}
 static void WriteJournal(string path,Journal journal){File.WriteAllText(path+".tmp",JsonSerializer.Serialize(journal));File.Move(path+".tmp",path,true);}
 static void Recover(string storage,string target,string pending,string journalPath)
 {
  if(!File.Exists(journalPath))return;var j=JsonSerializer.Deserialize<Journal>(File.ReadAllText(journalPath))??throw new InvalidDataException("invalid_update_journal");
  // The backup name must have exactly the form Apply creates, and Existed must match the file
  // list, before any path is built from them.
  if(!Regex.IsMatch(j.Backup,"^backup-[a-f0-9]{32}$")||j.Existed.Length!=UpdateRelease.Names.Length)throw new InvalidDataException("invalid_update_journal");
  if(!j.Committed)for(int i=0;i<UpdateRelease.Names.Length;i++){var name=UpdateRelease.Names[i];var path=Path.Combine(target,name);if(j.Existed[i])Replace(Path.Combine(storage,j.Backup,name),path);else if(File.Exists(path))File.Delete(path);}
  else if(Directory.Exists(pending))Directory.Delete(pending,true);
  // The journal is deleted before the backup, so if recovery itself is interrupted it runs again
  // next time with its backup still there.
  File.Delete(journalPath);var backupPath=Path.Combine(storage,j.Backup);if(Directory.Exists(backupPath))Directory.Delete(backupPath,true);
 }
 sealed record Journal(string Backup,bool[] Existed,bool Committed);
}
