/*
 * Builds the launcher's borderless window for a game client: a folder picker, a license key panel,
 * update and play buttons, and a log area that starts hidden. The constructor lays out controls on
 * a 1000×760 design grid, and ApplyDarkLayout then hides most of those labels and moves the
 * controls into a second layout. Button handlers lead into ActivateLicense, RestoreLicense and
 * Run. These share the busy and licensed flags, run blocking work through Task.Run, and call
 * RefreshButtons before and after so controls are disabled while work runs. Failures on these
 * paths end in ShowError, and the chosen folder is saved to a settings file only after a
 * successful play or check.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text;
using System.Reflection;
using System.Diagnostics;
namespace GhostSentinel{
 public class MainForm:Form{
  readonly Color muted=Color.FromArgb(153,185,201),gold=Color.FromArgb(202,167,92),green=Color.FromArgb(91,217,165);
  /// <summary>
  /// busy is set by every long operation and checked at its start and in FormClosing, so only one
  /// operation runs at a time and the window cannot close mid-operation. licensed gates play and
  /// check. previewMode skips the startup self-update and license restore.
  /// </summary>
  TextBox folder,log,key;Label status,detail,licenseState,version,licenseHelp;GhostProgress bar;GhostButton desktopShortcut;GhostButton main,browse,activate,check,install,repair,diagnostics,copy;bool busy,licensed,showLogs,previewMode;CheckResult result;string feed;Image art,brand;readonly string settings;
  [DllImport("user32.dll")]static extern bool ReleaseCapture();[DllImport("user32.dll")]static extern IntPtr SendMessage(IntPtr h,int msg,IntPtr w,IntPtr l);[DllImport("user32.dll",CharSet=CharSet.Unicode)]static extern IntPtr SendMessage(IntPtr h,int msg,IntPtr w,string l);
  /// <summary>
  /// root may be null, in which case the saved folder is used. A non-null localFeed disables the
  /// launcher self-update and is passed on to UpdateCore.
  /// </summary>
  public MainForm(string root,string localFeed,bool preview){
   feed=localFeed;previewMode=preview;
   Text="GhostSentinel";ClientSize=new Size(1000,760);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.None;AutoScaleMode=AutoScaleMode.Dpi;Font=new Font("Segoe UI",10);BackColor=Color.FromArgb(224,235,244);ForeColor=Color.FromArgb(25,49,72);DoubleBuffered=true;
   // The image is copied into a new Bitmap so the resource stream can be disposed; a GDI+ image
   // loaded from a stream needs that stream for its whole lifetime.
   using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("background.png")){using(var image=Image.FromStream(s)){art=new Bitmap(image);}}
   using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("brand.png")){using(var image=Image.FromStream(s)){brand=new Bitmap(image);}}
   using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico")){Icon=new Icon(s);}
   var min=Button("—",904,20,32,30,false);min.AccessibleName="Свернуть";min.Click+=delegate{WindowState=FormWindowState.Minimized;};var close=Button("×",946,20,32,30,false);close.AccessibleName="Закрыть";close.Click+=delegate{Close();};
   // The settings file lives under the user's local application data, in a GhostSentinel folder,
   // and holds only the client folder path.
   settings=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GhostSentinel","native-settings.json");Label("GHOSTSENTINEL",112,26,660,49,28,ForeColor);Label("Твой мир начинается здесь",115,78,650,28,11,muted);Label("КЛИЕНТ ИГРЫ",80,148,500,22,9,gold);Label("Папка игры",36,176,360,27,15,ForeColor);Label("Выбери один раз. Мы запомним путь.",36,209,520,24,10,muted);
   folder=Box(36,246,418,30,false);folder.AccessibleName="Папка клиента";browse=Button("Выбрать папку",468,243,144,36,false);
   // The saved path is read only when no root was passed in. Any read or parse failure is
   // swallowed, so a damaged settings file just leaves the folder box empty.
   try{if(root==null&&File.Exists(settings))root=UpdateCore.Json<SavedSettings>(File.ReadAllText(settings)).clientRoot;}catch{}
   folder.Text=root??"";
   Label("ЛИЦЕНЗИЯ",716,148,238,22,9,gold);
   licenseState=Label("Нужен ключ активации",672,179,280,28,13,ForeColor);licenseHelp=Label("Один ключ · один компьютер\nБез срока действия",672,215,280,44,10,muted);
   // The sample key format is sent as a string message to the native edit control once its handle
   // exists, because SendMessage needs a real window handle.
   key=Box(672,278,280,30,false);key.AccessibleName="Серийный ключ";key.UseSystemPasswordChar=false;key.Font=new Font("Consolas",9);key.MaxLength=64;key.HandleCreated+=delegate{SendMessage(key.Handle,0x1501,IntPtr.Zero,"GS-XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX");};
   // On leaving the box, the key is normalized with FormatKey, so ActivateLicense sees the same
   // formatted text the user sees.
   key.Leave+=delegate{key.Text=LicenseClient.FormatKey(key.Text);};activate=Button("Активировать ключ",672,320,280,40,false);
   Label("Отправляем только хеш устройства.\nСмена ПК — через администратора.",672,374,280,42,9,muted);
   Label("ОБНОВЛЕНИЯ",80,320,530,22,9,gold);status=Label("Начнём с активации",36,358,576,36,20,ForeColor);detail=Label("Введи полученный ключ в блоке справа.",36,404,576,54,10,muted);bar=new GhostProgress();bar.SetBounds(36,474,576,8);Controls.Add(bar);
   // Shortcut creation and the visual settings dialog both use the current folder text, and report
   // any failure through ShowError instead of letting it escape the click handler.
   version=Label("Патч ещё не проверен",36,498,576,25,9,muted);main=Button("Играть",36,660,916,56,true);main.Font=new Font("Segoe UI Semibold",16);main.IconKind="play";check=Button("Проверить обновления",36,552,280,44,false);check.IconKind="check";install=Button("Обновить патч",332,552,280,44,false);install.IconKind="download";diagnostics=Button("Диагностика",672,552,280,40,false);diagnostics.IconKind="diagnostic";desktopShortcut=Button("Create desktop shortcut for this client",36,608,916,36,false);desktopShortcut.IconKind="shortcut";desktopShortcut.Click+=delegate{try{FeatureShortcut.Create(folder.Text);MessageBox.Show(this,FeatureLanguage.Convert("Created GhostSentinel on your desktop."),FeatureLanguage.Convert("Shortcut"));}catch(Exception ex){ShowError(ex);}};var visuals=Button("Visual settings",672,432,280,36,false);visuals.IconKind="settings";visuals.Click+=delegate{try{FeaturePreferences.RequireTestClient(folder.Text);using(var f=new FeatureSettingsForm(folder.Text))f.ShowDialog(this);}catch(Exception ex){ShowError(ex);}};var telegram=Button("Telegram-группа ↗",672,478,280,40,false);telegram.IconKind="telegram";telegram.Click+=delegate{Process.Start(new ProcessStartInfo("https://t.me/+ExampleInvite"){UseShellExecute=true});};
   Label("GHOSTSENTINEL  ·  IXROVEL",36,736,800,22,9,muted);
   // The log, copy and repair controls sit below the 760-unit design height, so they only fit once
   // diagnostics enlarges the window.
   log=Box(36,784,740,136,true);log.ReadOnly=true;log.Font=new Font("Consolas",9);log.Visible=false;copy=Button("Скопировать журнал",792,784,160,36,false);copy.Visible=false;copy.Click+=delegate{if(log.Text.Length>0)Clipboard.SetText(log.Text);};repair=Button("Проверить файлы",792,832,160,36,false);repair.Visible=false;
   // Changing the folder drops the cached check result and re-evaluates buttons and the version
   // caption, because both depend on files inside that folder.
   browse.Click+=delegate{using(var d=new FolderBrowserDialog()){d.SelectedPath=folder.Text;if(d.ShowDialog()==DialogResult.OK)folder.Text=d.SelectedPath;}};folder.TextChanged+=delegate{result=null;RefreshButtons();RefreshVersionCaption();};
   activate.Click+=async delegate{await ActivateLicense();};
   // Repair runs "recover" only when the pending-update marker exists in the folder. Diagnostics
   // switches the height between 760 and 940 design units, scaled by width/1000: at width 1250,
   // s=1.25 and the open height is 1175. It then moves the window up if its bottom would leave the
   // screen's working area.
   main.Click+=async delegate{await Run("play");};check.Click+=async delegate{await Run("check");};install.Click+=async delegate{await Run("install");};repair.Click+=async delegate{bool pending=false;try{pending=File.Exists(UpdateCore.Safe(folder.Text,UpdateCore.Pending));}catch{}await Run(pending?"recover":"check");};diagnostics.Click+=delegate{showLogs=!showLogs;float s=ClientSize.Width/1000f;ClientSize=new Size(ClientSize.Width,(int)((showLogs?940:760)*s));if(Bottom>Screen.FromControl(this).WorkingArea.Bottom){Top=Math.Max(Screen.FromControl(this).WorkingArea.Top,Screen.FromControl(this).WorkingArea.Bottom-Height);}log.Visible=copy.Visible=repair.Visible=showLogs;diagnostics.Text=showLogs?"Скрыть журнал":"Диагностика";RefreshButtons();};
   // Only labels already added above y=120 get the drag handler; labels created later in
   // ApplyDarkLayout are not included.
   foreach(Control c in Controls)if(c is Label&&c.Top<120)c.MouseDown+=DragWindow;
   // A click on the form itself starts a drag only in the top 120 pixels, matching the header
   // band.
   MouseDown+=delegate(object sender,MouseEventArgs e){if(e.Y<120)DragWindow(sender,e);};FormClosing+=delegate(object sender,FormClosingEventArgs e){if(busy){e.Cancel=true;detail.Text="Дождись завершения текущей операции.";}};
   // Startup order matters: finish any previous launcher update, then try a new one, and if that
   // closes the form, return before the saved license is validated.
   Shown+=async delegate{Activate();BringToFront();if(previewMode){return;}LauncherUpdate.Complete();if(await TryLauncherUpdate())return;if(LicenseClient.HasSaved){await RestoreLicense();}};
   // RefreshButtons runs before the dark layout and language hookup, so the final captions come
   // from RefreshLanguage.
   RefreshButtons();ApplyDarkLayout(visuals,telegram,min,close);FeatureLanguage.Attach(this);FeatureLanguage.AddSelector(this);RefreshLanguage();
  }

  /// <summary>
  /// Restyles the window after the constructor's layout. It hides every label except the five kept
  /// ones, adds new header and section labels, and moves the controls. The button parameters are
  /// constructor locals that are not stored in fields.
  /// </summary>
  void ApplyDarkLayout(GhostButton visuals,GhostButton web,GhostButton min,GhostButton close){
   BackColor=Color.FromArgb(7,19,29);ForeColor=Color.FromArgb(235,247,251);
   foreach(Control c in Controls){if(c is Label&&c!=status&&c!=detail&&c!=licenseState&&c!=licenseHelp&&c!=version){c.Visible=false;}}
   min.SetBounds(904,24,30,30);close.SetBounds(944,24,30,30);
   Label("GHOSTSENTINEL",99,24,290,34,19,ForeColor);Label("IXROVEL  ·  ЗАЩИЩЁННЫЙ КЛИЕНТ",102,57,285,18,8,muted);
   web.SetBounds(540,27,135,34);web.IconKind=null;web.Text="Telegram ↗";
   visuals.SetBounds(683,27,137,34);visuals.IconKind=null;visuals.Text="Настройки";
   // The quick-start dialog returns a step number; only an OK result moves focus to that step's
   // control.
   var tutorial=Button("Как начать",400,27,132,34,false);tutorial.Click+=delegate{using(var form=new QuickStartForm()){if(form.ShowDialog(this)==DialogResult.OK)FocusGuideStep(form.SelectedStep);}};
   Label("GHOSTSENTINEL",49,132,490,49,26,ForeColor);Label("Твой мир начинается здесь",52,184,440,23,10,Color.FromArgb(135,197,213));
   Label("ПАПКА ИГРЫ",50,230,200,20,9,Color.FromArgb(94,210,239));folder.SetBounds(50,256,331,33);browse.SetBounds(389,255,128,35);
   licenseState.SetBounds(50,325,455,29);licenseState.Font=new Font("Segoe UI Semibold",12);licenseHelp.SetBounds(50,356,455,38);licenseHelp.ForeColor=muted;
   key.SetBounds(50,402,281,30);activate.SetBounds(339,399,178,36);
   Label("ПАТЧ И СТАТУС",50,462,230,21,9,Color.FromArgb(94,210,239));status.SetBounds(50,492,468,40);status.Font=new Font("Georgia",18f,FontStyle.Bold);status.ForeColor=Color.White;detail.SetBounds(50,538,470,52);detail.ForeColor=Color.FromArgb(191,216,223);bar.SetBounds(50,601,468,6);
   version.SetBounds(50,614,328,28);version.ForeColor=Color.FromArgb(153,225,239);version.Font=new Font("Segoe UI Semibold",10);desktopShortcut.SetBounds(380,617,138,29);desktopShortcut.IconKind=null;desktopShortcut.Text="Создать ярлык";
   check.SetBounds(50,692,270,53);check.IconKind=null;main.SetBounds(361,692,278,53);main.Font=new Font("Segoe UI Semibold",16f);diagnostics.SetBounds(680,692,270,53);diagnostics.IconKind=null;install.Visible=false;
   copy.SetBounds(790,780,158,36);repair.SetBounds(790,826,158,36);log.SetBounds(49,780,722,135);
   RefreshVersionCaption();
  }
  /// <summary>
  /// Steps map 1 to browse, 2 to activate, 3 to check, and any other value to the play button.
  /// </summary>
  void FocusGuideStep(int step){Control target;if(step==1)target=browse;else if(step==2)target=activate;else if(step==3)target=check;else target=main;Activate();target.Focus();}
  /// <summary>
  /// Skipped with a local feed, in preview, or while busy. Prepare runs off the UI thread; a true
  /// result means the launcher must restart, so the form closes and the caller stops its startup
  /// sequence.
  /// </summary>
  async Task<bool> TryLauncherUpdate(){if(feed!=null||previewMode||busy)return false;bool restart=false;busy=true;RefreshButtons();status.Text="Проверяем лаунчер…";detail.Text="Новая версия установится автоматически.";try{restart=await Task.Run(()=>LauncherUpdate.Prepare());}catch(Exception ex){ShowError(ex);}finally{busy=false;RefreshButtons();}if(restart){Close();return true;}return false;}
  /// <summary>
  /// Releasing mouse capture and sending a caption-area button-down message lets Windows move the
  /// borderless form as if its title bar were dragged.
  /// </summary>
  void DragWindow(object sender,MouseEventArgs e){if(e.Button==MouseButtons.Left){ReleaseCapture();SendMessage(Handle,0xA1,new IntPtr(2),IntPtr.Zero);}}
  string T(string value){return FeatureLanguage.Convert(value);}
  /// <summary>
  /// Picks one of two hard-coded strings by the current language, unlike T, which converts one text
  /// through FeatureLanguage.
  /// </summary>
  string L(string russian,string english){return FeatureLanguage.IsEnglish?english:russian;}
  /// <summary>
  /// Reads the signed launch file inside the folder, ignoring files over 131072 bytes, and takes
  /// the first standalone x.y.z number from its build field. A build of "release-1.4.12" gives
  /// "v1.4.12". The listed exception types leave "—"; any other exception propagates.
  /// </summary>
  string VersionCaption(string root){string patch="—";try{string p=UpdateCore.Safe(root,"GhostSentinel-launch.portable.signed.json");if(File.Exists(p)&&new FileInfo(p).Length<=131072){var e=PatchIntegrity.ParseEnvelope(File.ReadAllText(p));var m=System.Text.RegularExpressions.Regex.Match(e.build??"",@"(?<!\d)\d+\.\d+\.\d+(?!\d)");if(m.Success)patch="v"+m.Value;}}catch(IOException){}catch(ArgumentException){}catch(System.Security.Cryptography.CryptographicException){}catch(InvalidOperationException){}catch(FormatException){}return L("Патч ","Patch ")+patch+"  ·  "+L("Лаунчер ","Launcher ")+"v"+UpdateCore.AppVersion;}
  /// <summary>
  /// Does nothing until the version label exists.
  /// </summary>
  void RefreshVersionCaption(){if(version!=null)version.Text=VersionCaption(folder.Text);}
  /// <summary>
  /// Only the stored key hint is shown, never the full key.
  /// </summary>
  string LicenseCaption(){return FeatureLanguage.IsEnglish?"Key •••• "+LicenseClient.Hint+"\nThis computer · no expiry":"Ключ •••• "+LicenseClient.Hint+"\nЭтот компьютер · без срока действия";}
  /// <summary>
  /// RefreshButtons runs before the text assignments here, so these two-language captions replace
  /// the ones it sets through T.
  /// </summary>
  internal void RefreshLanguage(){if(licensed)licenseHelp.Text=LicenseCaption();RefreshVersionCaption();RefreshButtons();browse.Text=L("Выбрать папку","Choose folder");desktopShortcut.Text=L("Создать ярлык","Create shortcut");activate.Text=L(licensed?"Проверить лицензию":LicenseClient.HasSaved?"Повторить проверку":"Активировать ключ",licensed?"Check license":LicenseClient.HasSaved?"Retry check":"Activate key");main.Text=L("Играть","Play");check.Text=L("Установить / проверить","Install / verify");diagnostics.Text=L(showLogs?"Скрыть журнал":"Диагностика",showLogs?"Hide log":"Diagnostics");}
  /// <summary>
  /// Throws if any key caption does not match the chosen language. The license line only passes
  /// once LicenseCaption has been shown, because the initial help text does not start with "Key" or
  /// "Ключ".
  /// </summary>
  internal void AssertLanguage(bool english){if(main.Text!=(english?"Play":"Играть")||browse.Text!=(english?"Choose folder":"Выбрать папку")||check.Text!=(english?"Install / verify":"Установить / проверить")||diagnostics.Text!=(english?"Diagnostics":"Диагностика")||!licenseHelp.Text.StartsWith(english?"Key":"Ключ"))throw new Exception("Open launcher language switch failed");}
  /// <summary>
  /// Hides and clears the key box, because a confirmed license needs no further input.
  /// </summary>
  void LicenseReady(){licensed=true;licenseState.Text=T("Лицензия активна");licenseState.ForeColor=green;licenseHelp.Text=LicenseCaption();key.Clear();key.Visible=false;activate.Text=T("Проверить лицензию");status.Text=T("Можно играть");detail.Text=T("Лицензия подтверждена. Проверка обновлений — по желанию.");}
  /// <summary>
  /// Any validation failure clears licensed, so RefreshButtons shows the key box and retry caption
  /// again.
  /// </summary>
  async Task RestoreLicense(){busy=true;status.Text="Проверяем лицензию…";RefreshButtons();try{await Task.Run(()=>LicenseClient.Validate());LicenseReady();}catch(Exception ex){licensed=false;ShowError(ex);}finally{busy=false;RefreshButtons();}}
  /// <summary>
  /// The check parses as licensed || (HasSaved &amp;&amp; empty box): both cases re-validate
  /// instead of activating. A key that formats to an empty string only refocuses the box with a
  /// hint.
  /// </summary>
  async Task ActivateLicense(){if(busy)return;if(licensed||LicenseClient.HasSaved&&string.IsNullOrWhiteSpace(key.Text)){await RestoreLicense();return;}var value=LicenseClient.FormatKey(key.Text);key.Text=value;if(value.Length==0){key.Focus();detail.Text="Вставь серийный ключ, полученный от администратора.";return;}busy=true;RefreshButtons();status.Text="Активируем этот компьютер…";try{await Task.Run(()=>LicenseClient.Activate(value));LicenseReady();}catch(Exception ex){ShowError(ex);}finally{busy=false;RefreshButtons();}}
  /// <summary>
  /// Resets the progress bar and appends a timestamped line, so the log keeps every error shown
  /// during the session.
  /// </summary>
  void ShowError(Exception ex){status.Text="Нужно внимание";detail.Text=ex.Message;log.AppendText(DateTime.Now.ToString("HH:mm:ss")+"  "+ex.Message+"\r\n");bar.Style=ProgressBarStyle.Continuous;bar.Value=0;RefreshVersionCaption();}
  /// <summary>
  /// valid means the client executable exists in the folder, and pending means an interrupted
  /// update marker exists. If UpdateCore.Safe throws, both stay false. Install and repair are
  /// always disabled here. The pending message is written after the folder message, so it wins when
  /// both apply.
  /// </summary>
  void RefreshButtons(){bool valid=false,pending=false;try{valid=File.Exists(UpdateCore.Safe(folder.Text,"system/l2.exe"));pending=File.Exists(UpdateCore.Safe(folder.Text,UpdateCore.Pending));}catch{}folder.Enabled=browse.Enabled=activate.Enabled=key.Enabled=!busy;main.Enabled=!busy&&licensed&&UpdateCore.CanLaunch(folder.Text);check.Enabled=!busy&&licensed&&valid&&!pending;install.Enabled=false;repair.Enabled=false;desktopShortcut.Enabled=!busy&&valid;repair.Text=T(pending?"Восстановить":"Проверить файлы");main.Text=T("Играть");check.Text=T("Установить / проверить");install.Text=T("Обновить патч");if(!busy&&licensed&&!valid){status.Text=T("Выбери папку игры");detail.Text=T("Укажи папку клиента кнопкой «Выбрать папку».");}if(pending&&!busy){status.Text=T("Обновление прервано");detail.Text=T("Эту копию нужно восстановить из чистой резервной копии перед защищённым запуском.");}if(!licensed){key.Visible=true;activate.Text=T(LicenseClient.HasSaved?"Повторить проверку":"Активировать ключ");licenseState.Text=T(LicenseClient.HasSaved?"Лицензия не проверена":"Нужен ключ активации");licenseState.ForeColor=ForeColor;}}
  /// <summary>
  /// "install" is treated as "check", and only "recover" may run without a license. Check
  /// re-validates the license first and clears licensed if that fails. Progress is created on the
  /// UI thread, so its callback updates controls there; a negative percent switches the bar to
  /// marquee. Play restores the earlier result. Recover always ends in the error path with a
  /// message pointing to the package check. The settings file is written only after success.
  /// </summary>
  async Task Run(string action){if(busy)return;if(action=="install")action="check";if(action!="recover"&&!licensed){status.Text="Нужен ключ активации";detail.Text="Активируй ключ или повтори проверку лицензии.";RefreshButtons();return;}busy=true;RefreshButtons();bar.Style=ProgressBarStyle.Marquee;status.Text="Подготовка…";detail.Text="";string root=folder.Text.Trim().Trim('"');CheckResult last=result;result=null;IProgress<ProgressInfo> report=new Progress<ProgressInfo>(delegate(ProgressInfo p){status.Text=p.title;detail.Text=p.detail;bar.Style=p.percent<0?ProgressBarStyle.Marquee:ProgressBarStyle.Continuous;if(p.percent>=0){bar.Value=p.percent;version.Text="Выполнено "+p.percent+"%";}});bool updated=false;try{if(action!="recover"&&action!="play"){try{await Task.Run(LicenseClient.Validate);}catch{licensed=false;throw;}}var core=new UpdateCore(root,feed,report.Report,false);if(action=="play"){await Task.Run(delegate(){core.Play(report.Report);});result=last;status.Text="Приятной игры";detail.Text="Клиент запущен. Лаунчер можно оставить свёрнутым.";WindowState=FormWindowState.Minimized;}else{if(action=="recover")throw new IOException("Восстановление защищённого пакета выполняется через проверку персонального пакета.");updated=await Task.Run(()=>VariantInstaller.Install(root,report.Report));await Task.Run(()=>PatchIntegrity.Verify(root));status.Text="Персональный пакет проверен";detail.Text=updated?"Установлено обновление. Можно играть.":"Файлы актуальны. Можно играть.";RefreshVersionCaption();}Directory.CreateDirectory(Path.GetDirectoryName(settings));File.WriteAllText(settings,UpdateCore.Serialize(new SavedSettings{clientRoot=root}));bar.Style=ProgressBarStyle.Continuous;bar.Value=100;}catch(Exception ex){result=null;ShowError(ex);}finally{busy=false;RefreshButtons();}
  }
  /// <summary>
  /// Serialized to and from the settings file; the public field name is the JSON key read in the
  /// constructor.
  /// </summary>
  public class SavedSettings{public string clientRoot;}
  /// <summary>
  /// Paints in 1000×760 design units scaled by width/1000. Wide art keeps its rightmost columns: a
  /// 2000×1000 image has 2000·760 &gt; 1000·1000, so w=1316 and the crop starts at x=684. Narrower
  /// art is cropped to its vertical middle. Gradient, header and footer bands, a panel, divider
  /// lines and the brand mark are drawn over it. Restore undoes the scaling for later painting.
  /// </summary>
  protected override void OnPaintBackground(PaintEventArgs e){base.OnPaintBackground(e);var state=e.Graphics.Save();float s=ClientSize.Width/1000f;e.Graphics.ScaleTransform(s,s);if(art!=null){Rectangle source;if(art.Width*760>art.Height*1000){int w=(int)Math.Round(art.Height*1000.0/760.0);source=new Rectangle(art.Width-w,0,w,art.Height);}else{int h=(int)Math.Round(art.Width*760.0/1000.0);source=new Rectangle(0,(art.Height-h)/2,art.Width,h);}e.Graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;e.Graphics.DrawImage(art,new Rectangle(0,0,1000,760),source,GraphicsUnit.Pixel);}e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;using(var gradient=new LinearGradientBrush(new Rectangle(0,0,1000,760),Color.FromArgb(250,5,17,27),Color.FromArgb(0,5,17,27),0f)){e.Graphics.FillRectangle(gradient,new Rectangle(0,82,1000,584));}using(var top=new SolidBrush(Color.FromArgb(229,5,17,27))){e.Graphics.FillRectangle(top,new Rectangle(0,0,1000,87));}using(var bottom=new SolidBrush(Color.FromArgb(237,5,16,25))){e.Graphics.FillRectangle(bottom,new Rectangle(0,661,1000,99));}using(var panel=new SolidBrush(Color.FromArgb(134,4,27,39))){using(var path=GhostShape.Round(new Rectangle(36,449,497,195),12)){e.Graphics.FillPath(panel,path);}}using(var line=new Pen(Color.FromArgb(100,69,166,191))){e.Graphics.DrawLine(line,0,86,1000,86);e.Graphics.DrawLine(line,0,661,1000,661);e.Graphics.DrawLine(line,49,214,508,214);}if(brand!=null){e.Graphics.DrawImage(brand,new Rectangle(35,18,55,60));}e.Graphics.Restore(state);}
  /// <summary>
  /// Draws a rounded card with a translucent copy offset 4 pixels down as its shadow; header cards
  /// use a slightly more transparent fill.
  /// </summary>
  void Card(Graphics g,Rectangle r,bool header){using(var shadow=GhostShape.Round(new Rectangle(r.X,r.Y+4,r.Width,r.Height),20))using(var b=new SolidBrush(Color.FromArgb(45,28,52,75)))g.FillPath(b,shadow);using(var path=GhostShape.Round(r,20)){using(var b=new SolidBrush(header?Color.FromArgb(222,239,247,252):Color.FromArgb(235,248,251,253)))g.FillPath(b,path);using(var pen=new Pen(Color.FromArgb(128,142,171,193)))g.DrawPath(pen,path);}}
  /// <summary>
  /// Draws a 30-pixel circle with a line icon: "folder", "key", or, for any other kind, an arrowed
  /// arc.
  /// </summary>
  void Badge(Graphics g,int x,int y,string kind){var r=new Rectangle(x,y,30,30);using(var b=new SolidBrush(Color.FromArgb(230,223,236,245)))g.FillEllipse(b,r);using(var p=new Pen(Color.FromArgb(30,82,124),2)){if(kind=="folder"){g.DrawLine(p,x+7,y+11,x+13,y+11);g.DrawRectangle(p,x+7,y+13,17,11);g.DrawLine(p,x+13,y+11,x+16,y+14);}else if(kind=="key"){g.DrawEllipse(p,x+6,y+7,10,10);g.DrawLine(p,x+14,y+16,x+24,y+25);g.DrawLine(p,x+19,y+20,x+22,y+17);}else{g.DrawArc(p,x+7,y+7,16,16,20,270);g.DrawLine(p,x+20,y+8,x+24,y+8);g.DrawLine(p,x+24,y+8,x+24,y+13);}}}
  /// <summary>
  /// Both helpers add the control to the form before returning it, so callers only keep references
  /// they need later.
  /// </summary>
  Label Label(string text,int x,int y,int w,int h,float size,Color color){var l=new Label(){Text=text,BackColor=Color.Transparent,ForeColor=color,Font=new Font("Segoe UI",size)};l.SetBounds(x,y,w,h);Controls.Add(l);return l;}TextBox Box(int x,int y,int w,int h,bool multi){var t=new TextBox(){Multiline=multi,BorderStyle=BorderStyle.FixedSingle,BackColor=Color.FromArgb(12,35,48),ForeColor=Color.White,ScrollBars=multi?ScrollBars.Vertical:ScrollBars.None};t.SetBounds(x,y,w,h);Controls.Add(t);return t;}
  GhostButton Button(string text,int x,int y,int w,int h,bool primary){
   // Primary buttons get the gold fill; all others share one dark fill.
   var b=new GhostButton(){Text=text,BackColor=primary?gold:Color.FromArgb(19,29,39),Font=new Font("Segoe UI Semibold",10)};b.SetBounds(x,y,w,h);Controls.Add(b);return b;}
  /// <summary>
  /// Puts the form into a licensed, ready state with a fixed key hint and sample folder, without
  /// any license or update calls, and enables play and check directly.
  /// </summary>
  public void Preview(){licensed=true;LicenseClient.Hint="7E2A9B4C";LicenseReady();if(string.IsNullOrWhiteSpace(folder.Text))folder.Text=@"C:\Games\Client";status.Text=T("Всё готово к игре");detail.Text=T("Патч актуален. Нажми «Играть».");RefreshVersionCaption();bar.Value=100;main.Text=T("Играть");main.Enabled=true;check.Enabled=true;}
  /// <summary>
  /// The two bitmaps were copied from resources in the constructor and are owned by the form, so
  /// they are released here.
  /// </summary>
  protected override void Dispose(bool disposing){if(disposing){if(art!=null)art.Dispose();if(brand!=null)brand.Dispose();}base.Dispose(disposing);}
 }
}
