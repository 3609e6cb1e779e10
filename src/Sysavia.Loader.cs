/*
 * Checks and installs signed patch manifests into a game client folder, keeping a backup and a
 * journal so that an interrupted install can be rolled back. Check reads the manifest, either
 * fetched or from a local feed, then runs Validate, PreventDowngrade, DefenderGuard and Compatible
 * and returns the files that differ. Install repeats those checks under the .l2nx/lock file. It
 * downloads and verifies archives into a stage folder, backs up originals, writes the Pending
 * journal, copies the staged files over, then records the Last pointer and removes Pending. While
 * a pending journal exists, Check, Install, RestoreLast, LaunchInfo and Play refuse to run, and
 * Recover or RestoreLast replay the journal through RecoverLocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace GhostSentinel {
public class UpdateCore {
 /// <summary>
 /// AppVersion is compared with each manifest's minimumUpdaterVersion in Validate and is also sent
 /// as the User-Agent suffix in Download.
 /// </summary>
 public const string Origin="https://updates.example/"; public const string AppVersion="3.3.37";
 /// <summary>
 /// Pending exists only from the journal write until commit ends. Last keeps the journal of the
 /// most recent completed install, whose folder holds the original files and installed.json.
 /// </summary>
 public const string Pending="GhostSentinel-native-pending.json"; internal const string Last="GhostSentinel-last-update.json";
 /// <summary>
 /// When fixture is true, process checks, Defender history, ApprovedPaths lists and signature
 /// verification are skipped. A non-null feed is a local folder used instead of the server for the
 /// manifest and archives.
 /// </summary>
 public readonly string Root; readonly string feed; readonly Action<ProgressInfo> progress; readonly bool fixture;
 /// <summary>
 /// Checked against the 1-based count of files copied during commit, so -1 never triggers the
 /// simulated failure.
 /// </summary>
 public int FailAfter=-1;
 /// <summary>
 /// Root is stored as a full path without a trailing separator, so the Root+"\\" prefix tests and
 /// the journal root comparisons line up. A null report becomes a no-op.
 /// </summary>
 public UpdateCore(string root,string localFeed,Action<ProgressInfo> report,bool test=false){Root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);feed=localFeed;progress=report??delegate{};fixture=test;}
 /// <summary>
 /// Strips a leading UTF-8 byte order mark before parsing and allows JSON up to 4 MiB.
 /// </summary>
 public static T Json<T>(string text){var js=new JavaScriptSerializer();js.MaxJsonLength=4*1024*1024;return js.Deserialize<T>(text.TrimStart('\uFEFF'));}
 public static string Serialize(object value){return new JavaScriptSerializer().Serialize(value);}
 /// <summary>
 /// Gives 64 lowercase hex characters. RecoverLocked compares these with ordinal !=, which works
 /// because the journal hashes also come from Hash.
 /// </summary>
 public static string Hash(string p){using(var s=File.OpenRead(p))using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// \A and \z anchor the whole string, so a trailing newline after 64 hex characters fails, where $
 /// would allow it.
 /// </summary>
 public static bool Digest(string s){return s!=null&&Regex.IsMatch(s,@"\A[a-fA-F0-9]{64}\z");}
 /// <summary>
 /// Maps a forward-slash relative path under root, or throws. For example, "system/a.u" becomes
 /// root\system\a.u, while "system//a.u", "a/../b", "x./y" and "/a" are rejected by the segment and
 /// character rules.
 /// </summary>
 public static string Safe(string root,string rel){
  if(string.IsNullOrEmpty(rel)||rel.IndexOfAny(new[]{'\\',':','<','>','"','|','?','*','\0'})>=0||rel.StartsWith("/")||rel.Split('/').Any(x=>x==""||x=="."||x==".."||x.EndsWith(".")||x.EndsWith(" ")))throw new IOException("Недопустимый путь: "+rel);
  string b=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar),p=Path.GetFullPath(Path.Combine(b,rel.Replace('/',Path.DirectorySeparatorChar)));
  // The separator is appended so that a sibling such as C:\Game2 cannot pass as being inside
  // C:\Game.
  if(!p.StartsWith(b+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Путь вне папки клиента.");
  // Walks from the target up to the drive root and rejects any existing component that is a
  // reparse point, including folders above root itself.
  for(string c=p;!string.IsNullOrEmpty(c);c=Path.GetDirectoryName(c))if((File.Exists(c)||Directory.Exists(c))&&(File.GetAttributes(c)&FileAttributes.ReparsePoint)!=0)throw new IOException("Ссылки на другие папки не поддерживаются: "+c);return p;}
 /// <summary>
 /// Writes to a unique temporary sibling first and then replaces or moves it into place, so readers
 /// see either the old or the complete new text. The text is UTF-8 without a BOM.
 /// </summary>
 static void Atomic(string path,string text){string t=path+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllText(t,text,new UTF8Encoding(false));if(File.Exists(path))File.Replace(t,path,null);else File.Move(t,path);}
 public void Validate(Manifest m){Version v,need;if(m==null||m.schema!=1||!Version.TryParse(m.version,out v)||!Version.TryParse(m.minimumUpdaterVersion,out need)||m.files==null||m.files.Length==0||m.files.Length>512||m.baseClientDependencies==null||m.baseClientDependencies.Length==0)throw new IOException("Некорректный или неподдерживаемый манифест обновления.");if(need>new Version(AppVersion))throw new IOException("Для патча "+m.version+" нужен лаунчер "+need+" или новее. Установлен "+AppVersion+". Скачайте новый лаунчер через «Помощь / сайт».");var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var f in m.files.Concat(m.baseClientDependencies)){if(f==null||!Digest(f.sha256)||!seen.Add(f.file))throw new IOException("Некорректная запись манифеста.");Safe(Root,f.file);if(!fixture&&!ApprovedPaths.All.Contains(f.file,StringComparer.OrdinalIgnoreCase))throw new IOException("Файл не разрешён этой версией лаунчера: "+f.file);}foreach(var f in m.files){if(!fixture&&!ApprovedPaths.Patch.Contains(f.file,StringComparer.OrdinalIgnoreCase))throw new IOException("Лаунчер не изменяет этот файл: "+f.file);if(f.bytes<=0||f.bytes>512*1024*1024||f.download==null||!Digest(f.download.sha256)||f.download.bytes<=0||f.download.bytes>512*1024*1024||f.download.name!="files/"+f.sha256+"/"+f.file+".zip")throw new IOException("Некорректные данные загрузки: "+f.file);}}
 /// <summary>
 /// The root argument lets the same test run on the stage copy or on the live client. A file counts
 /// as current if either TargetArrowOptions or CustomSystemMsg accepts its bytes and hash.
 /// </summary>
 bool Matches(FileEntry f,string root){string p=Safe(root,f.file);return TargetArrowOptions.MatchesSigned(root,f.file,p,f.bytes,f.sha256)||CustomSystemMsg.MatchesSigned(root,f.file,p,f.bytes,f.sha256);}
 /// <summary>
 /// Stops at the first base dependency that does not match the live client.
 /// </summary>
 public void Compatible(Manifest m){foreach(var f in m.baseClientDependencies)if(!Matches(f,Root))throw new IOException("Версия клиента не подходит. Проверьте: "+f.file);}
 /// <summary>
 /// Throws as soon as any process with one of the listed names is found.
 /// </summary>
 void Closed(){if(fixture)return;foreach(var n in new[]{"l2","l2.bin","BOHPTS_Launcher","bohpts"})foreach(var p in Process.GetProcessesByName(n)){p.Dispose();throw new IOException("Закройте игру и официальный лаунчер перед установкой.");}}
 /// <summary>
 /// Reads Defender detection history through WMI. It throws for a "file:_" resource inside Root
 /// whose file is now missing, unless it lies under .l2nx/tmp/ and is not named by the manifest. If
 /// WMI or access fails, it only reports progress and continues.
 /// </summary>
 void DefenderGuard(Manifest m){if(fixture)return;try{using(var s=new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender","SELECT Resources FROM MSFT_MpThreatDetection"))using(var all=s.Get())foreach(ManagementObject o in all)using(o){string[] r=o["Resources"] as string[];if(r!=null)foreach(var item in r){if(!item.StartsWith("file:_",StringComparison.OrdinalIgnoreCase))continue;string path=Path.GetFullPath(item.Substring(6));if(path.StartsWith(Root+"\\",StringComparison.OrdinalIgnoreCase)&&!File.Exists(path)){string rel=path.Substring(Root.Length+1).Replace('\\','/');if(!rel.StartsWith(".l2nx/tmp/",StringComparison.OrdinalIgnoreCase)||m.files.Concat(m.baseClientDependencies).Any(f=>f.file.Equals(rel,StringComparison.OrdinalIgnoreCase)))throw new IOException("Файл отсутствует, и в истории Microsoft Defender есть его обнаружение: "+path+". История сама по себе не подтверждает текущую угрозу или причину отсутствия. Откройте журнал защиты и проверьте название угрозы и дату. Лаунчер не восстанавливает этот файл и не изменяет настройки защиты.");}}}}catch(ManagementException){progress(new ProgressInfo("Проверка клиента",-1,"История Defender недоступна; системная защита остаётся включённой."));}catch(UnauthorizedAccessException){progress(new ProgressInfo("Проверка клиента",-1,"Нет доступа к истории Defender; системная защита остаётся включённой."));}}
 /// <summary>
 /// Only relative addresses are accepted. Paths starting with updates/ are placed under licensed/
 /// and get license headers, so updates/files/x.zip is requested as
 /// Origin+licensed/updates/files/x.zip.
 /// </summary>
 public static byte[] Fetch(string relative,long limit,Action<long,long,double> report){if(relative.StartsWith("/")||relative.Contains("..")||relative.Contains(":"))throw new IOException("Недопустимый адрес загрузки.");var r=(HttpWebRequest)WebRequest.Create(Origin+(relative.StartsWith("updates/")?"licensed/":"")+relative);if(relative.StartsWith("updates/"))LicenseClient.Headers(r);return Download(r,limit,report);}
 /// <summary>
 /// The body of a request on any address, within limit; Fetch and the launcher self-update use it.
 /// </summary>
 internal static byte[] Download(HttpWebRequest r,long limit,Action<long,long,double> report){r.AllowAutoRedirect=false;r.Timeout=30000;r.ReadWriteTimeout=60000;r.UserAgent="GhostSentinel/"+AppVersion;using(var response=(HttpWebResponse)r.GetResponse()){if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>limit)throw new IOException("Некорректный ответ сервера.");using(var stream=response.GetResponseStream())using(var ms=new MemoryStream()){byte[] b=new byte[128*1024];int n;var w=Stopwatch.StartNew();long last=0;while((n=stream.Read(b,0,b.Length))>0){if(ms.Length+n>limit)throw new IOException("Размер загрузки превышен.");ms.Write(b,0,n);if(report!=null&&w.ElapsedMilliseconds-last>150){last=w.ElapsedMilliseconds;report(ms.Length,response.ContentLength,ms.Length/Math.Max(0.1,w.Elapsed.TotalSeconds));}}return ms.ToArray();}}}
 /// <summary>
 /// Check needs the client executable and no pending journal under either file name.
 /// </summary>
 public CheckResult Check(){if(!File.Exists(Safe(Root,"system/l2.exe")))throw new IOException("Выберите папку с system/l2.exe.");if(File.Exists(Safe(Root,Pending))||File.Exists(Safe(Root,"GhostSentinel-pending.json")))throw new IOException("Обнаружено незавершённое обновление. Требуется восстановление.");
  progress(new ProgressInfo("Проверка версии",-1,"Соединение с сервером обновлений…"));string signed=null;string text;
  // The signed text is kept in the result so that Install can pass it to ReleaseTrust.CheckInstall
  // and store it. The progress percent counts files checked, so the 3rd of 4 reports 75.
  if(fixture)text=File.ReadAllText(Safe(feed,"update-manifest.json"));else{signed=feed==null?Encoding.UTF8.GetString(Fetch("updates/update-manifest.signed.json",6*1024*1024,null)):File.ReadAllText(Safe(feed,"update-manifest.signed.json"));text=ReleaseTrust.Verify(signed,"patch-manifest");}var m=Json<Manifest>(text);Validate(m);PreventDowngrade(m);DefenderGuard(m);Compatible(m);var c=new List<FileEntry>();int n=0;foreach(var f in m.files){if(!Matches(f,Root))c.Add(f);progress(new ProgressInfo("Проверка файлов патча",100*(++n)/m.files.Length,f.file));}return new CheckResult{signedMetadata=signed,manifest=m,changed=c.ToArray()};}
 /// <summary>
 /// The archive size and hash are checked before the archive is opened. It must hold exactly one
 /// entry, named exactly as the file and with the declared length. Extraction does not overwrite,
 /// and the staged file must then pass Matches.
 /// </summary>
 public void Extract(string archive,string stage,FileEntry f){if(!Hash(archive).Equals(f.download.sha256,StringComparison.OrdinalIgnoreCase)||new FileInfo(archive).Length!=f.download.bytes)throw new IOException("Повреждена загрузка: "+f.file);using(var z=ZipFile.OpenRead(archive)){if(z.Entries.Count!=1||z.Entries[0].FullName!=f.file||z.Entries[0].Length!=f.bytes)throw new IOException("Некорректное содержимое архива: "+f.file);string t=Safe(stage,f.file);Directory.CreateDirectory(Path.GetDirectoryName(t));z.Entries[0].ExtractToFile(t,false);if(!Matches(f,stage))throw new IOException("Контрольная сумма файла не совпала: "+f.file);}}
 static readonly string[] LegacyFiles=new[]{"system/SysaviaStack.u","system/SysaviaEffectAssets.u","system/SysaviaRangeAssets.u","system/SysaviaIconFix.u","system/SysaviaRangeVisual.u","system/SysaviaSkillVisuals.u","system/GhostAutoEnchant.ini"};
 /// <summary>
 /// An existing legacy file is retired in three cases: it is the ini file and the manifest version
 /// is 3.3.6 or later; the manifest ships the same path with Sysavia replaced by GhostSentinel; or
 /// it is the skill-visuals file with that exact digest. For example, shipping
 /// system/GhostSentinelStack.u retires system/SysaviaStack.u.
 /// </summary>
 string[] Retired(Manifest m){return LegacyFiles.Where(f=>File.Exists(Safe(Root,f))&&((f=="system/GhostAutoEnchant.ini"&&new Version(m.version)>=new Version(3,3,6))||m.files.Any(n=>n.file==f.Replace("Sysavia","GhostSentinel"))||(f=="system/SysaviaSkillVisuals.u"&&Hash(Safe(Root,f)).Equals("25dbda48098f9171e473ba328bd5493cd68e4f00deb1782fcdef1a6d50fa8703",StringComparison.OrdinalIgnoreCase)))).ToArray();}
 public void Install(CheckResult result){
  // The result comes from the caller, so every check from Check is run again before anything is
  // written.
  if(!fixture)ReleaseTrust.CheckInstall(result);Validate(result.manifest);Closed();DefenderGuard(result.manifest);Compatible(result.manifest);if(File.Exists(Safe(Root,Pending))||File.Exists(Safe(Root,"GhostSentinel-pending.json")))throw new IOException("Сначала восстановите прерванное обновление.");
  // FileShare.None lets only one Install, RestoreLast or Recover hold the lock at a time. The
  // outer finally releases it, including on the early return.
  var lockFile=Safe(Root,".l2nx/lock");Directory.CreateDirectory(Path.GetDirectoryName(lockFile));var locked=new FileStream(lockFile,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);try{
  // Changed files are recomputed rather than taken from result.changed. The space estimate is
  // twice each file plus its archive, plus 64 MiB. For example, a 100 MiB file with a 40 MiB
  // archive needs 304 MiB.
  var changed=result.manifest.files.Where(f=>!Matches(f,Root)).ToArray();var legacy=Retired(result.manifest);if(changed.Length==0&&legacy.Length==0)return;long space=changed.Sum(f=>f.bytes*2+f.download.bytes)+64L*1024*1024;if(new DriveInfo(Path.GetPathRoot(Root)).AvailableFreeSpace<space)throw new IOException("Недостаточно свободного места.");
  // The folder name matches the native-<32 hex> pattern that DeleteWork and RecoverLocked insist
  // on. commitStarted marks whether live files may already differ.
  string folder="GhostSentinel-backups/native-"+Guid.NewGuid().ToString("N"),work=Safe(Root,folder),stage=Safe(work,"stage");Directory.CreateDirectory(stage);bool commitStarted=false;try{
   long all=changed.Sum(f=>f.download.bytes),done=0;
   // done sums the archive bytes already finished, and the rate is floored at 1 byte/s for the
   // ETA. With all=100 MB, done=40 MB and count=10 MB, the report shows 50%.
   foreach(var f in changed){Action<long,long,double> r=delegate(long count,long total,double rate){long eta=(long)((all-done-count)/Math.Max(1,rate));progress(new ProgressInfo("Загрузка изменений",(int)(100L*(done+count)/Math.Max(1,all)),String.Format("{0} · {1:F1} / {2:F1} МБ · {3:F1} МБ/с · ~{4} сек.",f.file,(done+count)/1.048576e6,all/1.048576e6,rate/1.048576e6,eta)));};string zip=Safe(work,Guid.NewGuid().ToString("N")+".zip");if(feed!=null)File.Copy(Safe(feed,f.download.name),zip);else File.WriteAllBytes(zip,Fetch("updates/"+f.download.name,f.download.bytes,r));Extract(zip,stage,f);done+=f.download.bytes;File.Delete(zip);}
   // Обновление может длиться минутами: закрытая игра не восстанавливается решением,
   // принятым до скачивания.
   Closed();Compatible(result.manifest);DefenderGuard(result.manifest);var saved=new List<SavedFile>();foreach(var f in changed.Concat(legacy.Select(x=>new FileEntry{file=x}))){string t=Safe(Root,f.file);bool existed=File.Exists(t);string hash=null;if(existed){hash=Hash(t);string o=Safe(work,"original/"+f.file);Directory.CreateDirectory(Path.GetDirectoryName(o));File.Copy(t,o);if(Hash(o)!=hash)throw new IOException("Резервная копия повреждена.");}saved.Add(new SavedFile{file=f.file,existed=existed,sha256=hash});}
   // The journal lists changed and legacy files, with existed=false for files that were absent. It
   // is written before any live file is touched, so any later failure rolls back through
   // RecoverLocked.
   Journal journal=new Journal{root=Root,folder=folder,entries=saved.ToArray()};Atomic(Safe(Root,Pending),Serialize(journal));commitStarted=true;int i=0;
   // Processes are checked again before each copy. PrepareDownloaded runs before Matches verifies
   // the live file.
   foreach(var f in changed){Closed();string t=Safe(Root,f.file);Directory.CreateDirectory(Path.GetDirectoryName(t));File.Copy(Safe(stage,f.file),t,true);TargetArrowOptions.PrepareDownloaded(Root,f.file,t,f.sha256);if(!Matches(f,Root))throw new IOException("Ошибка записи: "+f.file);progress(new ProgressInfo("Установка патча",100*(++i)/changed.Length,f.file));if(i==FailAfter)throw new IOException("Fixture: simulated failure");}
   // Every manifest file is verified, not only the changed ones.
   foreach(var f in result.manifest.files)if(!Matches(f,Root))throw new IOException("Итоговая проверка не пройдена: "+f.file);
   // Legacy files are deleted only after verification succeeds; their backups are already in the
   // journal.
   foreach(var f in legacy){Closed();File.Delete(Safe(Root,f));}
   // installed.json in the work folder is what PreventDowngrade and RestoreLast read later. An
   // unreadable old pointer is ignored, and its folder is then left in place.
   Atomic(Safe(work,"installed.json"),Serialize(result.manifest));if(!fixture)Atomic(Safe(work,"installed.signed.json"),result.signedMetadata);string previous=null;if(File.Exists(Safe(Root,Last)))try{previous=Json<Journal>(File.ReadAllText(Safe(Root,Last))).folder;}catch{}
   // The pointer is written before Pending is deleted. Once Pending is gone, the catch block no
   // longer rolls back.
   Atomic(Safe(Root,Last),Serialize(journal));File.Delete(Safe(Root,Pending));commitStarted=false;
   // Only the latest backup folder is kept. An IOException, including DeleteWork rejecting an
   // unexpected folder name, leaves the older one in place.
   if(previous!=null&&previous!=folder)try{if(Directory.Exists(Safe(Root,previous)))DeleteWork(previous);}catch(IOException){progress(new ProgressInfo("Backup",100,"Previous backup retained."));}
  }catch{if(commitStarted)RecoverLocked();throw;}finally{if(!File.Exists(Safe(Root,Pending))&&Directory.Exists(work)&&!IsLast(folder))try{DeleteWork(folder);}catch(IOException){progress(new ProgressInfo("Очистка",100,"Временные файлы можно удалить позже: "+work));}}}finally{if(locked!=null)locked.Dispose();}
 }
 /// <summary>
 /// Any read or parse failure counts as not last. The finally block uses this so that the folder
 /// just recorded in Last survives cleanup.
 /// </summary>
 bool IsLast(string folder){try{return File.Exists(Safe(Root,Last))&&Json<Journal>(File.ReadAllText(Safe(Root,Last))).folder==folder;}catch{return false;}}
 /// <summary>
 /// Installs are allowed when there is no pointer, no installed.json, or an unparseable version.
 /// Version compares numerically, so installed 3.3.10 rejects a candidate of 3.3.9.
 /// </summary>
 void PreventDowngrade(Manifest candidate){string last=Safe(Root,Last);if(!File.Exists(last))return;var old=Json<Journal>(File.ReadAllText(last));if(old==null||!String.Equals(old.root,Root,StringComparison.OrdinalIgnoreCase))throw new IOException("Invalid installed-version record.");string installed=Safe(Safe(Root,old.folder),"installed.json");if(!File.Exists(installed))return;var oldManifest=Json<Manifest>(File.ReadAllText(installed));Version a,b;if(oldManifest!=null&&Version.TryParse(oldManifest.version,out a)&&Version.TryParse(candidate.version,out b)&&b<a)throw new IOException("The update server offers an older patch ("+candidate.version+"). Installed: "+oldManifest.version+". Your files are preserved; you can still play.");}
 /// <summary>
 /// Rollback requires every file of the installed manifest to still match the live client.
 /// Processes are checked both before the lock and again just before writing.
 /// </summary>
 public void RestoreLast(){Closed();if(File.Exists(Safe(Root,Pending))||File.Exists(Safe(Root,"GhostSentinel-pending.json")))throw new IOException("Recover the unfinished update first.");string lockFile=Safe(Root,".l2nx/lock");Directory.CreateDirectory(Path.GetDirectoryName(lockFile));using(new FileStream(lockFile,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){string pointer=Safe(Root,Last);if(!File.Exists(pointer))throw new IOException("No previous patch backup is available.");string text=File.ReadAllText(pointer);var last=Json<Journal>(text);if(last==null||!String.Equals(last.root,Root,StringComparison.OrdinalIgnoreCase))throw new IOException("Backup belongs to a different client.");string folder=Safe(Root,last.folder);var installed=Json<Manifest>(File.ReadAllText(Safe(folder,"installed.json")));Validate(installed);Compatible(installed);foreach(var f in installed.files)if(!Matches(f,Root))throw new IOException("Client changed since installation; rollback stopped: "+f.file);Closed();
  // The pointer journal is reused as the pending journal, so a crash mid-restore can be resumed
  // with Recover. The pointer is deleted afterwards because RecoverLocked removes its backup
  // folder.
  Atomic(Safe(Root,Pending),text);RecoverLocked();File.Delete(pointer);}}
 /// <summary>
 /// Deletes only folders that match the backup pattern, and aborts if any entry inside is a reparse
 /// point.
 /// </summary>
 void DeleteWork(string folder){string p=Safe(Root,folder);if(!Regex.IsMatch(folder,@"\AGhostSentinel-backups/native-[a-f0-9]{32}\z"))throw new IOException("Недопустимая папка восстановления.");foreach(var item in Directory.EnumerateFileSystemEntries(p,"*",SearchOption.AllDirectories))if((File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)throw new IOException("Ссылка во временной папке.");Directory.Delete(p,true);}
 /// <summary>
 /// The whole journal is checked before any write: root, folder pattern, at most 512 unique allowed
 /// entries, and backup hashes. Existing files are then copied back and verified, and files that
 /// were absent are deleted. Pending stays until all entries succeed, so a failed run can be
 /// repeated.
 /// </summary>
 void RecoverLocked(){string pending=Safe(Root,Pending);var j=Json<Journal>(File.ReadAllText(pending));if(j==null||!String.Equals(j.root,Root,StringComparison.OrdinalIgnoreCase)||!Regex.IsMatch(j.folder??"",@"\AGhostSentinel-backups/native-[a-f0-9]{32}\z")||j.entries==null||j.entries.Length>512)throw new IOException("Повреждён журнал восстановления.");string work=Safe(Root,j.folder);var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var f in j.entries){Safe(Root,f.file);if(!seen.Add(f.file)||(!fixture&&!ApprovedPaths.Patch.Contains(f.file,StringComparer.OrdinalIgnoreCase)&&!LegacyFiles.Contains(f.file,StringComparer.OrdinalIgnoreCase)))throw new IOException("Недопустимый файл восстановления.");if(f.existed&&(!Digest(f.sha256)||Hash(Safe(work,"original/"+f.file))!=f.sha256))throw new IOException("Повреждена резервная копия: "+f.file);}foreach(var f in j.entries){string t=Safe(Root,f.file);if(f.existed){Directory.CreateDirectory(Path.GetDirectoryName(t));File.Copy(Safe(work,"original/"+f.file),t,true);if(Hash(t)!=f.sha256)throw new IOException("Ошибка восстановления.");}else if(File.Exists(t))File.Delete(t);}File.Delete(pending);DeleteWork(j.folder);}
 /// <summary>
 /// This is the public recovery entry point; it adds the process check and the lock around
 /// RecoverLocked.
 /// </summary>
 public void Recover(){Closed();string lockFile=Safe(Root,".l2nx/lock");Directory.CreateDirectory(Path.GetDirectoryName(lockFile));using(new FileStream(lockFile,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))RecoverLocked();}
 /// <summary>
 /// Any exception, such as Safe rejecting a linked folder, makes this return false.
 /// </summary>
 public static bool CanLaunch(string root){try{return File.Exists(Safe(root,"system/l2.exe"))&&!File.Exists(Safe(root,Pending))&&!File.Exists(Safe(root,"GhostSentinel-pending.json"));}catch{return false;}}
 /// <summary>
 /// Starts the client executable with the system folder as its working directory.
 /// </summary>
 public ProcessStartInfo LaunchInfo(){
  if(File.Exists(Safe(Root,Pending))||File.Exists(Safe(Root,"GhostSentinel-pending.json")))throw new IOException("Сначала восстановите прерванное обновление.");
  string l2=Safe(Root,"system/l2.exe");if(!File.Exists(l2))throw new IOException("Выберите папку с system/l2.exe.");
  return new ProcessStartInfo(l2){WorkingDirectory=Safe(Root,"system"),UseShellExecute=true};}
 /// <summary>
 /// Delegates to GuardLauncher.Main with Root as its only argument. A nonzero result is raised with
 /// GuardLauncher.LastError, or a generic message when that is empty.
 /// </summary>
 public void Play(Action<ProgressInfo> report=null){
  if(File.Exists(Safe(Root,Pending))||File.Exists(Safe(Root,"GhostSentinel-pending.json")))throw new IOException("Сначала восстановите прерванное обновление.");
  if(GuardLauncher.Main(new[]{Root},report)!=0)throw new IOException(String.IsNullOrEmpty(GuardLauncher.LastError)?"Запуск клиента не удался.":GuardLauncher.LastError);}
}
}
