/*
 * BepInEx preloader patcher (BepInEx/patchers/QuavoNorUpdater/QuavoNor.Updater.dll). Before plug-ins load it runs
 * UpdateInstaller.Apply, which recovers an interrupted install and then applies what the panel staged in
 * BepInEx/QuavoNorUpdates/pending. QuavoNor.Core is loaded from its bytes into a collectible context, so none of the
 * files that Apply replaces is locked.
 */
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Preloader.Core.Patching;
namespace QuavoNor.DraftBridge.Updater;
[PatcherPluginInfo("ru.quavonor.updater","QuavoNor Updater","0.5.20")]
public sealed class UpdatePatcher:BasePatcher
{
 public override void Initialize()
 {
  var core=Path.Combine(Paths.BepInExRootPath,"plugins","QuavoNor","QuavoNor.Core.dll");if(!File.Exists(core))return;var context=new AssemblyLoadContext("QuavoNorUpdater",true);
  try
  {
   using var bytes=new MemoryStream(File.ReadAllBytes(core));var installer=context.LoadFromStream(bytes).GetType("QuavoNor.DraftBridge.Updates.UpdateInstaller",true)!;
   if((bool)installer.GetMethod("Apply")!.Invoke(null,new object?[]{Paths.BepInExRootPath,null})!)Log.LogInfo("QuavoNor update applied");
  }
  catch(Exception ex){Log.LogError("QuavoNor update failed: "+ex.GetBaseException().Message);}
  finally{context.Unload();}
 }
}
