/*
 * Stores account tokens as JSON, transformed by WindowsDataProtection, in a per-user local
 * application data file.
 */
using System.Security.Cryptography; using System.Text.Json;
namespace QuavoNor.DraftBridge;
public sealed class WindowsAccountStore:IAccountStore{private readonly string path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"QuavoNor","session.dat");
/// <summary>
/// Load returns null when the file does not exist.
/// </summary>
public AccountTokens?Load(){if(!File.Exists(path))return null;return JsonSerializer.Deserialize<AccountTokens>(WindowsDataProtection.Transform(File.ReadAllBytes(path),false));}
public void Save(AccountTokens tokens){Directory.CreateDirectory(Path.GetDirectoryName(path)!);var data=WindowsDataProtection.Transform(JsonSerializer.SerializeToUtf8Bytes(tokens),true);var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
// Writing to a unique temporary file and then moving it over the target means a failed write
// leaves the previous file in place. The finally block removes the temporary file when the move
// did not happen.
try{File.WriteAllBytes(temp,data);File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
public void Clear(){if(File.Exists(path))File.Delete(path);}}
