/*
 * Installs a signed patch variant into a game client folder through a journaled, recoverable file
 * swap. Install downloads the manifest and checks the client executable against it. It collects
 * the entries whose files don't match, downloads them in groups of four into a hash-named cache,
 * copies each into a per-run temp beside its target and re-verifies the whole list. Only then does
 * it write a journal of prior hashes and replace the files, manifest last, keeping backups.
 * Recover reads that journal on a later run, or after a failure during replacement, and either
 * finishes cleanup or rolls every file back to its recorded hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GhostSentinel
{
	public static class VariantInstaller
	{
		/// <summary>
		/// Journal of an in-progress replace; while it exists at the root, files may be
		/// half-swapped and Recover must settle them.
		/// </summary>
		const string PendingName="GhostSentinel-variant-pending.json";
		/// <summary>
		/// Local copy of the signed manifest; it is staged last, so a leftover temp of it shows the
		/// swap didn't finish.
		/// </summary>
		const string ManifestName="GhostSentinel-launch.portable.signed.json";
		/// <summary>
		/// Cache folder holding one &lt;sha256&gt;.partial file per digest; entries with the same
		/// hash share a file, and the files are deleted only after a successful install.
		/// </summary>
		const string DownloadCache="GhostSentinel-download-cache";
		/// <summary>
		/// With ".gsp" appended, these name the legacy modules handed to the migration and the
		/// "system/" entries requested without the "asset/" prefix and capped at 64 MB.
		/// </summary>
		internal static readonly string[] Names={
			"Interface.u","GhostAutoCraft.u","GhostLoot.u","GhostDomeIdentity.u","GhostDomePreview.u",
			"GhostDomeVisuals.u","GhostFeatureLab.u","GhostOlympiad.u","GhostOlympiadCompact.u",
			"GhostSentinelEffectAssets.u","GhostSentinelIconFix.u","GhostSentinelRangeAssets.u",
			"GhostSentinelRangeVisual.u","GhostSentinelStack.u","GhostSkillTarget.u",
			"GhostTargetCast.u","LineageSkillEffect.u","lineageeffect2a.u"
		};
		/// <summary>
		/// User settings a manifest may never list; Install refuses such a manifest before any file
		/// is changed.
		/// </summary>
		static readonly HashSet<string> LocalSettings=new HashSet<string>(StringComparer.OrdinalIgnoreCase){
			"system/User.ini",
			"system/Option.ini",
			"system/GhostSentinel-visual-profile.ini",
			"system/GhostSentinel-custom-systemmsg.ini",
			"system/GhostSentinel-sysavia-systemmsg.ini"
		};

		/// <summary>
		/// An asset counts as present if either signed matcher accepts the file at path for its
		/// expected size and hash.
		/// </summary>
		static bool Matches(string root,string path,PatchIntegrity.Asset item)
		{
			return TargetArrowOptions.MatchesSigned(root,item.file,path,item.bytes,item.sha256)
				|| CustomSystemMsg.MatchesSigned(root,item.file,path,item.bytes,item.sha256);
		}

		/// <summary>
		/// Per-file install record: temp holds the verified new content, backup receives the old
		/// file when File.Replace swaps it in, and oldSha256 is what rollback must restore.
		/// </summary>
		sealed class Staged
		{
			public string relative;
			public string target;
			public string temp;
			public string backup;
			public string oldSha256;
			public bool existed;
		}

		/// <summary>
		/// The journaled subset of Staged; temp and backup paths are rebuilt from the target plus
		/// the journal's suffix.
		/// </summary>
		sealed class JournalEntry
		{
			public string relative;
			public string oldSha256;
			public bool existed;
		}

		/// <summary>
		/// Schema must be 1, and suffix is the 32-hex Guid that names every temp and backup of one
		/// run.
		/// </summary>
		sealed class Journal
		{
			public int schema;
			public string suffix;
			public JournalEntry[] entries;
		}

		static string Pending(string root)
		{
			return UpdateCore.Safe(root,PendingName);
		}

		/// <summary>
		/// Migrates GhostAutoEnchant.ini only when the manifest's build field is exactly this
		/// craft-only build; any other build leaves it alone.
		/// </summary>
		static void RetireEnchantConfig(string root,PatchIntegrity.AssetList list)
		{
			if(list.build!="ghostsentinel-3.3.6-craft-only")return;
			using(LegacyModuleMigration migration=LegacyModuleMigration.Prepare(root,
				new[]{"GhostAutoEnchant.ini"}))
				migration.Commit();
		}

		/// <summary>
		/// Returns false when no journal exists. Otherwise it returns true after either cleanup or
		/// full rollback, or throws with the journal left in place so a later call can retry.
		/// </summary>
		public static bool Recover(string root)
		{
			string journalPath=Pending(root);
			if(!System.IO.File.Exists(journalPath))return false;
			// Caps the journal at 128 KB before parsing; an oversize or malformed journal throws
			// and is not deleted.
			if(new System.IO.FileInfo(journalPath).Length>128*1024)
				throw new System.IO.IOException("Журнал персонального обновления слишком большой.");
			Journal journal=UpdateCore.Json<Journal>(System.IO.File.ReadAllText(journalPath));
			// The suffix must be 32 lowercase hex digits, the Guid "N" form Install writes, and 1
			// to 512 entries are allowed.
			if(journal==null||journal.schema!=1||!Regex.IsMatch(journal.suffix??"","\\A[a-f0-9]{32}\\z")
				||journal.entries==null||journal.entries.Length<1||journal.entries.Length>512)
				throw new System.IO.IOException("Журнал персонального обновления повреждён.");
			HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			List<Staged> staged=new List<Staged>();
			foreach(JournalEntry entry in journal.entries)
			{
				// Rejects empty or case-insensitively duplicate paths, the journal's own name, and
				// any pre-existing file lacking a 64-hex prior hash to restore.
				if(entry==null||String.IsNullOrEmpty(entry.relative)||entry.relative==PendingName
					||!seen.Add(entry.relative)||(entry.existed&&!Regex.IsMatch(entry.oldSha256??"",
					"\\A[a-f0-9]{64}\\z")))
					throw new System.IO.IOException("Журнал персонального обновления повреждён.");
				// The manifest sits outside the asset paths, so it is resolved with
				// UpdateCore.Safe as Install did.
				string target=entry.relative==ManifestName?UpdateCore.Safe(root,ManifestName)
					:PatchIntegrity.FilePath(root,entry.relative);
				staged.Add(new Staged{relative=entry.relative,target=target,existed=entry.existed,
					oldSha256=entry.oldSha256,temp=target+".download-"+journal.suffix,
					backup=target+".backup-"+journal.suffix});
			}
			// If the manifest, which is replaced last, has left its temp and the client verifies
			// against it, the install got past every replace. Only cleanup is left, and nothing is
			// rolled back.
			bool completed=false;
			try{PatchIntegrity.Verify(root);completed=!System.IO.File.Exists(
				UpdateCore.Safe(root,ManifestName)+".download-"+journal.suffix);}
			catch(System.IO.IOException){}catch(System.FormatException){}
			catch(System.ArgumentException){}catch(System.InvalidOperationException){}
			catch(System.Security.Cryptography.CryptographicException){}
			if(!completed)
			{
				// Rolls back in reverse install order, so the manifest is handled first.
				for(int i=staged.Count-1;i>=0;i--)
				{
					// A file that is new to the client is deleted only when its temp is gone,
					// meaning Move placed it; if the temp still exists, this run never wrote the
					// target.
					Staged item=staged[i];
					// A backup exists only if File.Replace ran for this entry. If there is no
					// backup but the target is present, the replace never happened, and the hash
					// check below decides.
					if(item.existed)
					{
						if(System.IO.File.Exists(item.backup))
						{
							if(System.IO.File.Exists(item.target)){
								System.IO.File.Replace(item.backup,item.target,null);
							}
							else System.IO.File.Move(item.backup,item.target);
						}
						else if(!System.IO.File.Exists(item.target))
							throw new System.IO.IOException("Резервная копия обновления отсутствует: "
								+item.relative);
					}
					else if(!System.IO.File.Exists(item.temp)&&System.IO.File.Exists(item.target))
						System.IO.File.Delete(item.target);
				}
				// Every pre-existing file must now hash to its journaled value and every new file
				// must be absent; otherwise this throws and the journal stays for another attempt.
				foreach(Staged item in staged)
				{
					if(item.existed&&(!System.IO.File.Exists(item.target)||
						!String.Equals(UpdateCore.Hash(item.target),item.oldSha256,
						StringComparison.OrdinalIgnoreCase)))
						throw new System.IO.IOException("Не удалось восстановить исходный файл: "
							+item.relative);
					if(!item.existed&&System.IO.File.Exists(item.target))
						throw new System.IO.IOException("Не удалось удалить новый файл: "
							+item.relative);
				}
			}
			// Reached after success or rollback; temps and backups go first and the journal is
			// deleted last, so an interruption before that leaves the journal for a later call.
			foreach(Staged item in staged)
			{
				if(System.IO.File.Exists(item.temp))System.IO.File.Delete(item.temp);
				if(System.IO.File.Exists(item.backup))System.IO.File.Delete(item.backup);
			}
			System.IO.File.Delete(journalPath);
			return true;
		}

		/// <summary>
		/// Returns DivineProtectionSettings.Ensure's result when everything already matched, and
		/// true after a fresh install; it throws on any failure. Progress runs 0–30 while checking,
		/// 30–90 while downloading, 90–99 while replacing and reaches 100 when done.
		/// </summary>
		public static bool Install(string root,Action<ProgressInfo> progress=null)
		{
			string game=UpdateCore.Safe(root,"system/l2.exe");
			if(GuardLauncher.GameRunning(game))
				throw new System.IO.IOException("Закрой игру перед обновлением персонального пакета.");
			OldClientGuard.Verify(root);
			if(progress!=null)progress(new ProgressInfo("Подготовка клиента",-1,
				"Проверяем старые модули и получаем список файлов."));
			// Everything below runs inside the migration, and Commit is reached only on the two
			// success paths.
			using(LegacyModuleMigration migration=LegacyModuleMigration.Prepare(root,
				Names.Select(name=>name+".gsp")))
			{
				// Settles any journal left by an earlier run before current files are read; its
				// result is ignored, but a failed rollback throws and stops the install.
				Recover(root);
				string visualProfile=SkillVisualOptions.Load(root);
				byte[] manifestBytes=LicenseClient.DownloadVariant("manifest",128*1024,
					visualProfile);
				string json=Encoding.UTF8.GetString(manifestBytes);
				PatchIntegrity.AssetList list=PatchIntegrity.ParseEnvelope(json);
				// Single requires exactly one l2.exe entry, which also keeps list.files non-empty
				// for the progress division below.
				PatchIntegrity.Asset expected=list.files.Single(entry=>entry.file=="system/l2.exe");
				if(!System.IO.File.Exists(game)||!String.Equals(UpdateCore.Hash(game),
					expected.sha256,StringComparison.OrdinalIgnoreCase))
					throw new System.IO.IOException("Этот тестовый выпуск R2 совместим только с клиентом OLD. "
						+"Для NEW нужен отдельный подписанный пакет.");
				if(list.files.Any(item=>LocalSettings.Contains(item.file)))
					throw new System.IO.IOException("Список патча содержит личные настройки игры. "
						+"Обновление остановлено без изменения файлов.");
				string manifestPath=UpdateCore.Safe(root,ManifestName);
				// Fast path: if the stored manifest is the same text and verification passes,
				// nothing is downloaded.
				if(System.IO.File.Exists(manifestPath)&&new System.IO.FileInfo(manifestPath).Length<=128*1024
					&&System.IO.File.ReadAllText(manifestPath)==json)
				{
					bool current=false;
					// Only an IOException from verification falls through to the full check; other
					// exception types propagate.
					try{if(progress!=null)progress(new ProgressInfo("Проверка установленного патча",-1,
						"Сверяем файлы с подписанным списком."));PatchIntegrity.Verify(root);current=true;}
					catch(System.IO.IOException){}
					if(current)
					{
						bool divineConfigured=DivineProtectionSettings.Ensure(root);
						RetireEnchantConfig(root,list);
						migration.Commit();
						if(progress!=null)progress(new ProgressInfo("Файлы актуальны",100,
							"Повторная загрузка не требуется."));
						return divineConfigured;
					}
				}
				HashSet<string> protectedPaths=new HashSet<string>(
					Names.Select(name => "system/" + name + ".gsp"),
					StringComparer.OrdinalIgnoreCase
				);
				List<PatchIntegrity.Asset> missing=new List<PatchIntegrity.Asset>();
				int checkedFiles=0;
				foreach(PatchIntegrity.Asset entry in list.files)
				{
					string path=PatchIntegrity.FilePath(root,entry.file);
					if(!Matches(root,path,entry))missing.Add(entry);
					checkedFiles++;
					// Checking fills 0–30; for example, 15 of 60 files gives 15*30/60 = 7.
					if(progress!=null)progress(new ProgressInfo("Проверка файлов",checkedFiles*30/list.files.Length,
						checkedFiles+" / "+list.files.Length+" · "+entry.file));
				}
				long totalBytes=missing.Sum(item=>item.bytes);
				long downloadedBytes=0; int finished=0;
				List<Staged> staged=new List<Staged>();
				// One random suffix names every temp, backup and the journal temp of this run, so
				// Recover can rebuild all of them from the journal.
				string suffix=Guid.NewGuid().ToString("N"); bool committing=false;
				try
				{
					for(int index=0;index<missing.Count;index++)
					{
						PatchIntegrity.Asset entry=missing[index];
						// Every fourth entry starts a batch that downloads up to four files in
						// parallel, then each entry is staged from the cache one at a time. For
						// example, 10 missing files give batches at 0, 4 and 8, the last holding
						// two.
						if(index%4==0)
						{
							int count=Math.Min(4,missing.Count-index);
							PatchIntegrity.Asset[] batch=missing.Skip(index).Take(count).ToArray();
							string[] batchAssets=batch.Select(item=>protectedPaths.Contains(item.file)
								?item.file:"asset/"+item.file).ToArray();
							long[] batchReceived=new long[count];
							object reportLock=new object(); long groupBefore=downloadedBytes;
							DateTime groupStarted=DateTime.UtcNow;
							// Two entries in a batch with the same hash share one cache file, so a
							// per-hash lock makes the second download wait instead of writing
							// concurrently.
							Dictionary<string,object> cacheLocks=new Dictionary<string,object>(
								StringComparer.OrdinalIgnoreCase);
							foreach(PatchIntegrity.Asset item in batch)
								if(!cacheLocks.ContainsKey(item.sha256))cacheLocks.Add(item.sha256,new object());
							Parallel.For(0,count,new ParallelOptions{MaxDegreeOfParallelism=4},slot=>
							{
								PatchIntegrity.Asset item=batch[slot];
								string cache=UpdateCore.Safe(root,DownloadCache+"/"+item.sha256+".partial");
								System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cache));
								Action<long,long> byteProgress=(value,length)=>
								{
									// Each slot writes only its own counter, and the reporter sums
									// all counters under a lock so concurrent callbacks report one
									// consistent total.
									System.Threading.Interlocked.Exchange(ref batchReceived[slot],value);
									if(progress==null)return;
									lock(reportLock)
									{
										long now=groupBefore;
										for(int i=0;i<count;i++)now+=System.Threading.Interlocked.Read(ref batchReceived[i]);
										// Speed is the MB received since the batch began, over at
										// least 0.1 s. Downloading fills 30–90: 50 of 200 MB gives
										// 30+60*50/200 = 45, and the label's index+slot+1 for a
										// batch at 4, slot 2 is 7.
										double elapsed=Math.Max(0.1,(DateTime.UtcNow-groupStarted).TotalSeconds);
										progress(new ProgressInfo("Загрузка патча",30+(int)(60*now/Math.Max(1,totalBytes)),
											(index+slot+1)+" / "+missing.Count+" · "+Math.Round(now/1048576.0,1)+" / "+
											Math.Round(totalBytes/1048576.0,1)+" МБ · "+Math.Round((now-groupBefore)/1048576.0/elapsed,2)+
											" МБ/с · "+item.file));
									}
								};
								lock(cacheLocks[item.sha256])
									LicenseClient.DownloadVariantFile(batchAssets[slot],cache,item.bytes,item.sha256,
										byteProgress,visualProfile);
							});
						}
						string relative=entry.file;
						bool binary=protectedPaths.Contains(relative);
						// Module .gsp files are capped at 64 MB and every other asset at 512 MB.
						if(entry.bytes>(binary?64L:512L)*1024*1024)
							throw new System.IO.IOException("Файл персонального патча слишком большой: "+relative);
						string target=PatchIntegrity.FilePath(root,relative);
						System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
						string partial=target+".download-"+suffix;
						// The existence flag and prior hash are taken before anything is written,
						// and they become the rollback target in the journal.
						bool existed=System.IO.File.Exists(target);
						staged.Add(new Staged{relative=relative,target=target,temp=partial,
							backup=target+".backup-"+suffix,existed=existed,
							oldSha256=existed?UpdateCore.Hash(target):null});
						int ordinal=finished+1;
						if(progress!=null)progress(new ProgressInfo("Загрузка патча",30+(int)(60*downloadedBytes/Math.Max(1,totalBytes)),
							ordinal+" / "+missing.Count+" · "+relative));
						string cached=UpdateCore.Safe(root,DownloadCache+"/"+entry.sha256+".partial");
						System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cached));
						// The cache is re-checked for size and hash however the download ended, so
						// a stale or truncated file stops the install before any replace.
						if(!System.IO.File.Exists(cached)
							||new System.IO.FileInfo(cached).Length!=entry.bytes
							||!String.Equals(UpdateCore.Hash(cached),entry.sha256,StringComparison.OrdinalIgnoreCase))
							throw new System.IO.IOException("Загрузка не прошла проверку SHA-256: "+relative);
						// File.Copy doesn't overwrite, so a leftover temp with this suffix throws;
						// the cache copy stays until the install succeeds.
						System.IO.File.Copy(cached,partial);
						TargetArrowOptions.PrepareDownloaded(root,relative,partial,entry.sha256);
						downloadedBytes+=entry.bytes;finished=ordinal;
					}
					if(progress!=null)progress(new ProgressInfo("Проверка подписи",90,
						"Сверяем загруженные файлы перед установкой."));
					// Staged last, so the manifest is replaced after every asset, which is the
					// order Recover's completion check relies on.
					string manifestPartial=manifestPath+".download-"+suffix;
					using(System.IO.FileStream output=new System.IO.FileStream(manifestPartial,
						System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,
						System.IO.FileShare.None)) output.Write(manifestBytes,0,manifestBytes.Length);
					bool manifestExisted=System.IO.File.Exists(manifestPath);
					staged.Add(new Staged{relative=ManifestName,target=manifestPath,temp=manifestPartial,
						backup=manifestPath+".backup-"+suffix,existed=manifestExisted,
						oldSha256=manifestExisted?UpdateCore.Hash(manifestPath):null});
					Dictionary<string,Staged> byRelative=staged.ToDictionary(item=>item.relative,
						StringComparer.OrdinalIgnoreCase);
					// Re-verifies the full list, reading staged files from their temps and the
					// rest in place, so nothing is replaced unless the resulting set would match.
					foreach(PatchIntegrity.Asset entry in list.files)
					{
						string checkPath=byRelative.TryGetValue(entry.file,out Staged item)
							?item.temp:PatchIntegrity.FilePath(root,entry.file);
						if(!Matches(root,checkPath,entry))
							throw new System.IO.IOException("Файл патча изменён: "+entry.file);
					}
					// The journal is written to a temp, flushed to disk and only then moved to its
					// real name.
					string journal=Pending(root),temporaryJournal=journal+"."+suffix+".tmp";
					Journal pending=new Journal{schema=1,suffix=suffix,entries=staged.Select(
						item=>new JournalEntry{relative=item.relative,existed=item.existed,
						oldSha256=item.oldSha256}).ToArray()};
					using(System.IO.FileStream output=new System.IO.FileStream(temporaryJournal,
						System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,
						System.IO.FileShare.None))
					{
						byte[] bytes=Encoding.UTF8.GetBytes(UpdateCore.Serialize(pending));
						output.Write(bytes,0,bytes.Length); output.Flush(true);
					}
					System.IO.File.Move(temporaryJournal,journal);
					// From here on, any exception triggers Recover in the catch block before it is
					// rethrown.
					committing=true;
					int installed=0;
					foreach(Staged item in staged)
					{
						// File.Replace keeps the old file as the backup Recover restores; files
						// that did not exist are simply moved into place.
						if(System.IO.File.Exists(item.target))
							System.IO.File.Replace(item.temp,item.target,item.backup);
						else System.IO.File.Move(item.temp,item.target);
						installed++;
						// Replacing fills 90–99; for example, 5 of 10 files gives 90+5*9/10 = 94.
						if(progress!=null)progress(new ProgressInfo("Установка патча",90+
							installed*9/staged.Count,installed+" / "+staged.Count+
							" · "+item.relative));
					}
					// A throw here still rolls back, since Recover skips rollback only when its
					// own Verify succeeds and the manifest temp is gone.
					PatchIntegrity.Verify(root);
					DivineProtectionSettings.Ensure(root);
					RetireEnchantConfig(root,list);
					// Backups are deleted before the journal, so a journal with missing backups
					// can only mean the replace finished.
					foreach(Staged item in staged)
						if(System.IO.File.Exists(item.backup))System.IO.File.Delete(item.backup);
					System.IO.File.Delete(journal);
					migration.Commit();
					// Deletes one cache file per distinct hash; failures are ignored because the
					// install has already succeeded.
					foreach(string digest in missing.Select(entry=>entry.sha256).Distinct(StringComparer.OrdinalIgnoreCase))
					{
						string cache=UpdateCore.Safe(root,DownloadCache+"/"+digest+".partial");
						try{if(System.IO.File.Exists(cache))System.IO.File.Delete(cache);}
						catch(System.IO.IOException){}catch(UnauthorizedAccessException){}
					}
					if(progress!=null)progress(new ProgressInfo("Патч готов",100,"Файлы проверены и установлены."));
					return true;
				}
				catch{if(committing)Recover(root);throw;}
				finally
				{
					// Temps are cleared only when no journal remains, either before commit or
					// after a successful Recover; a journal still present means rollback failed,
					// and its files stay for a later Recover.
					if(!System.IO.File.Exists(Pending(root)))
					{
						foreach(Staged item in staged)
							if(System.IO.File.Exists(item.temp))System.IO.File.Delete(item.temp);
						string temporaryPath=Pending(root)+"."+suffix+".tmp";
						if(System.IO.File.Exists(temporaryPath))System.IO.File.Delete(temporaryPath);
					}
				}
			}
		}
	}
}
