/*
 * Runs a Windows Forms game launcher whose Main loads endpoints and opens the log, then hands off
 * to a command-line uninstall, a console CLI, or the window. In the window, every button that
 * talks to the network or disk runs through Action, which allows one operation at a time and turns
 * failures into status text. ControlsState then recomputes which buttons are enabled from the
 * sign-in identity, the busy flag and the saved install folder. The identity, the two offers and
 * the Chaos balance are shared by the handlers, and ShowOffers renders them into the version
 * label.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Velrivia.PilotLauncher;

/// <summary>
/// Sign-in, install, data update, account import, play, shop and uninstall all live on this one
/// fixed-size form; work runs on Task.Run and results come back to the UI thread by await.
/// </summary>
internal sealed class VelriviaPublicLauncher : Form
{
    private readonly TextBox login=new TextBox(), password=new TextBox();
    private readonly Button enter=new Button(), register=new Button(), install=new Button(), play=new Button(), update=new Button(), dataUpdate=new Button(), importAccount=new Button(), shop=new Button(), logs=new Button(), uninstall=new Button();
    private readonly CheckBox remember=new CheckBox();
    private readonly ComboBox language=new ComboBox();
    private readonly Label status=new Label(), hint=new Label(), version=new Label();
    /// <summary>
    /// Stores the login and password through the Windows credential backend; SignIn writes to it
    /// only after the server has accepted the sign-in.
    /// </summary>
    private readonly SelectedCloudPilotLoginMemoryV1 memory=new SelectedCloudPilotLoginMemoryV1(new SelectedCloudPilotWindowsCredentialBackendV1());
    /// <summary>
    /// A null identity means signed out. chaosBalance is -1 while unknown, and ShowOffers hides it
    /// then. loading stays true until the Shown handler finishes, and languageGuard mutes the
    /// language handler during changes made in code.
    /// </summary>
    private LauncherIdentityV1 identity; private ChannelOffer offer; private DataOffer dataOffer; private bool busy, signup, loading=true, languageGuard; private int chaosBalance=-1;

    [STAThread]
    private static void Main(string[] args)
    {
        // Network setup runs first, before the endpoints are loaded or any other startup step.
        DeliveryContract.ConfigureNetwork();
        // If the endpoints cannot be loaded, the process exits with code 1 before the log is
        // opened, so the message goes only to standard error.
        try{LauncherEndpoints.Load();}
        catch(Exception exception){Console.Error.WriteLine(exception.Message);Environment.ExitCode=1;return;}
        LauncherLog.Open();
        // --uninstall is honoured anywhere in the arguments and takes priority, while --cli counts
        // only as the first argument.
        if(Array.IndexOf(args,"--uninstall")>=0){Environment.ExitCode=UninstallCommand(args);return;}
        if(args.Length>0&&args[0]=="--cli")
        {
            // Setting the output encoding can throw IOException when no console is attached; the
            // CLI still runs with the default encoding.
            try{Console.OutputEncoding=DeliveryContract.Utf8;}catch(IOException){}
            Environment.ExitCode=Cli.Run(args);
            return;
        }
        Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new VelriviaPublicLauncher());
    }

    /// <summary>
    /// Returns the process exit code. With --yes the uninstall runs without any window. Otherwise a
    /// dry run (Apply=false) is shown in a dialog and repeated for real only after OK.
    /// </summary>
    private static int UninstallCommand(string[] args)
    {
        bool yes=Array.IndexOf(args,"--yes")>=0, wipe=Array.IndexOf(args,"--credentials")>=0;
        int flag=Array.IndexOf(args,"--root");
        // --root takes the next argument; if --root is the last argument, root stays null.
        string root=flag>=0&&flag+1<args.Length?args[flag+1]:null;
        if(yes)
        {
            try{return Cli.Uninstall(true,wipe,root);}
            catch(IOException exception){Cli.Refuse(exception.Message);return 1;}
        }
        Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            CleanupReport report=Uninstaller.Run(new UninstallOptions{Apply=false,Root=root});
            // The dialog can only add the credential wipe: a --credentials flag given on the
            // command line is kept even if the box is left unchecked.
            using(UninstallDialog dialog=new UninstallDialog(report)){if(dialog.ShowDialog()!=DialogResult.OK)return 1;wipe=wipe||dialog.Credentials;}
            CleanupReport done=Uninstaller.Run(new UninstallOptions{Apply=true,Credentials=wipe,Root=root});
            MessageBox.Show(Uninstaller.Summary(done),"Velrivia",MessageBoxButtons.OK,done.Errors.Count==0?MessageBoxIcon.Information:MessageBoxIcon.Warning);
            // The exit code is 0 only when the applied run reported no errors.
            return done.Errors.Count==0?0:1;
        }
        catch(Exception exception)
        {
            // Only an IOException message is treated as a code for Explain; any other exception
            // passes null, which gives the generic message.
            MessageBox.Show(Explain(exception is IOException?exception.Message:null),"Velrivia",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            return 1;
        }
    }

    /// <summary>
    /// Lays out the controls at fixed coordinates, wires the handlers and schedules the startup
    /// checks for when the window is first shown.
    /// </summary>
    private VelriviaPublicLauncher()
    {
        Text="Velrivia Launcher";ClientSize=new Size(540,780);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;
        Label title=new Label{Text="VELRIVIA",Font=new Font(SystemFonts.DefaultFont.FontFamily,23,FontStyle.Bold),Left=26,Top=16,Width=480,Height=42};
        hint.SetBounds(28,64,480,36);login.SetBounds(28,128,225,28);password.SetBounds(273,128,235,28);password.UseSystemPasswordChar=true;
        Label loginLabel=new Label{Text="Email или логин",Left=28,Top=106,Width=225,Height=18},passwordLabel=new Label{Text="Пароль",Left=273,Top=106,Width=235,Height=18};
        login.AccessibleName="Email или логин";password.AccessibleName="Пароль";
        remember.Text="Запомнить вход на этом ПК";remember.SetBounds(28,162,480,26);
        enter.SetBounds(28,198,225,38);register.SetBounds(273,198,235,38);
        install.Text="Установить / продолжить";install.SetBounds(28,250,480,38);install.AccessibleName="Установить файлы игры";
        play.Text="Играть";play.SetBounds(28,300,225,38);update.Text="Обновить лаунчер";update.SetBounds(273,300,235,38);update.Visible=false;
        dataUpdate.Text="Обновить данные игры";dataUpdate.SetBounds(28,348,235,38);dataUpdate.AccessibleName="Обновить данные игры";
        importAccount.Text="Перенести из оригинала";importAccount.SetBounds(273,348,235,38);importAccount.AccessibleName="Перенести аккаунт из оригинала";
        // A saved language of "en" selects the second item; anything else, including nothing
        // saved, selects the first.
        Label languageLabel=new Label{Text="Язык",Left=28,Top=396,Width=70,Height=22};language.DropDownStyle=ComboBoxStyle.DropDownList;language.SetBounds(100,392,408,28);language.AccessibleName="Язык";language.Items.Add("Русский");language.Items.Add("Английский");language.SelectedIndex=LauncherPaths.SavedLanguage()=="en"?1:0;
        shop.Text="Магазин Хаосов";shop.SetBounds(28,436,480,32);shop.AccessibleName="Магазин Хаосов";
        logs.Text="Открыть журналы";logs.SetBounds(28,474,235,32);uninstall.Text="Удалить игру и данные";uninstall.SetBounds(273,474,235,32);uninstall.AccessibleName="Удалить игру и данные";
        status.SetBounds(28,514,480,90);status.Text="Войдите в игровой аккаунт или создайте новый. Папка игры — на одном диске NTFS, свободно не меньше 12 ГБ.";
        version.SetBounds(28,612,480,148);version.Text=LauncherEndpoints.Origin+" · 1.1.0-tester.15";
        // Reads the client code state once here so a missing build is reported before any sign-in.
        CodeState initial=CodePlacement.Read();if(!initial.NativePresent)status.Text="Код клиента ещё не собран. Вход и установка доступны, кнопка «Играть» закрыта.";
        Controls.AddRange(new Control[]{title,hint,loginLabel,passwordLabel,login,password,remember,enter,register,install,play,update,dataUpdate,importAccount,languageLabel,language,shop,logs,status,version,uninstall});
        // The same button signs in when signed out and switches accounts when signed in.
        enter.Click+=async delegate
        {
            if(identity!=null)
            {
                await Action(ChangeAccount);
                return;
            }
            await Action(SignIn);
        };
        // Toggling between create and sign-in mode is ignored while busy or signed in, and it
        // changes only the texts that ControlsState sets.
        register.Click+=delegate{if(busy||identity!=null)return;signup=!signup;status.Text=signup?"Только email и пароль. Подтверждение почты сейчас не требуется.":"Войдите в игровой аккаунт.";ControlsState();};
        install.Click+=async delegate{await Action(Install);};
        play.Click+=async delegate{await Action(Play);};
        update.Click+=async delegate{await Action(ApplyUpdate);};
        dataUpdate.Click+=async delegate{await Action(ApplyDataUpdate);};
        importAccount.Click+=async delegate{await Action(ImportOriginalAccount);};
        shop.Click+=async delegate{await Action(OpenShop);};
        // Runs outside Action, so the logs folder opens even during an operation; the folder is
        // created first so the file manager is never handed a missing path.
        logs.Click+=delegate{Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Logs"));Process.Start("explorer.exe",Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Logs"));};
        uninstall.Click+=async delegate{await Action(Uninstall);};
        // During startup, Remembered sets Checked to true; loading keeps that change from being
        // saved again.
        remember.CheckedChanged+=delegate{if(!loading)LauncherPaths.SaveRemember(remember.Checked);};
        language.SelectedIndexChanged+=delegate
        {
            if(loading||languageGuard)return;
            // The first item needs the language pack. Without it the selection bounces to the
            // second item, and the guard stops the nested event from saving anything.
            if(language.SelectedIndex==0&&!LanguagePack.Available)
            {
                languageGuard=true;
                language.SelectedIndex=1;
                languageGuard=false;
                return;
            }
            LauncherPaths.SaveLanguage(language.SelectedIndex==0?"ru":"en");
        };
        Shown+=async delegate
        {
            // The update check and the language pack lookup start in parallel; a failed update
            // check yields null, so it simply shows no offer.
            Task<ChannelOffer> startup=Task.Run(delegate{try{return ChannelUpdate.Check();}catch(Exception){return null;}});
            Task translation=Task.Run(delegate{try{LanguagePack.Resolve();}catch(Exception){}});
            AppsEntry.Register();
            // Stale update and temp files are cleaned in the background and never awaited; its
            // exceptions are swallowed.
            Task.Run(delegate{try{UpdateHygiene.CleanStale(LauncherDirs.Base,Path.GetTempPath(),DateTime.UtcNow);}catch(Exception){}IdentityCleanup.AtStartup();});
            try
            {
                // The remembered sign-in runs before waiting on the update and language tasks,
                // which keep running meanwhile. Action shows its failure in the status line, so a
                // refused or unreachable sign-in still leaves offers and language to be applied.
                await Action(Remembered);
                // A faulted update task counts as no offer.
                try{offer=await startup;}catch(Exception){offer=null;}
                try
                {
                    await translation;
                    languageGuard=true;
                    // The guard stays set while the first item's label and the selection are
                    // rewritten, so these changes made in code are not saved as a user choice.
                    if(language.Items.Count>0)language.Items[0]=LanguagePack.RussianLabel();
                    int selected=LanguagePack.SelectedIndex();
                    if(language.SelectedIndex!=selected)language.SelectedIndex=selected;
                }
                catch(Exception){}
                finally{languageGuard=false;}
                // Runs after both background results are in, so the label shows the update offer
                // next to any data offer from the sign-in.
                ShowOffers();
            }
            finally{loading=false;ControlsState();}
        };
        // The window cannot close while an operation runs, which keeps Action's busy bookkeeping
        // and any open tasks tied to a live form.
        FormClosing+=delegate(object sender,FormClosingEventArgs e){if(busy){e.Cancel=true;status.Text="Дождитесь завершения текущей операции.";}};
        FormClosed+=delegate
        {
            // identity is cleared before the logout, so nothing else can use the token that is
            // being logged out. The logout runs before the handler returns: once the message loop
            // ends, Main returns and the process would not wait for a background one.
            LauncherIdentityV1 old=identity;identity=null;
            if(old==null)return;
            try{LauncherIdentityClientV1.Logout(old.Token,true);}catch(Exception){}
        };
        ControlsState();
    }

    /// <summary>
    /// Derives every enabled, visible and text state from busy, identity, signup, the saved folder
    /// and the offers; it is called after each state change.
    /// </summary>
    private void ControlsState()
    {
        // signed is true when there is no identity, so the sign-in fields are enabled exactly when
        // nobody is signed in.
        bool notBusy=!busy,signed=identity==null;
        CodeState code=CodePlacement.Read();
        // ready needs a saved folder that exists and a complete base; content additionally needs
        // complete content, so Play needs both checks.
        string root=LauncherPaths.SavedRoot();bool ready=!string.IsNullOrEmpty(root)&&Directory.Exists(root)&&LauncherPaths.BaseComplete(root);
        bool content=ready&&LauncherPaths.ContentComplete(root);
        enter.Enabled=notBusy;enter.Text=!signed?"Другой аккаунт":signup?"Создать аккаунт":"Войти";
        register.Visible=signed;register.Enabled=notBusy;register.Text=signup?"Уже есть аккаунт? Войти":"Создать аккаунт";
        login.Enabled=password.Enabled=notBusy&&signed;remember.Enabled=notBusy&&signed;
        // identity.SelectedRealm is read only when identity is non-null, because the && stops at
        // !signed first. The update button does not depend on sign-in, and logs stays enabled even
        // while busy.
        install.Enabled=notBusy&&!signed&&identity.SelectedRealm;play.Enabled=notBusy&&!signed&&content&&code.NativePresent;dataUpdate.Enabled=notBusy&&!signed&&ready;importAccount.Enabled=notBusy&&!signed&&OriginalCacheImport.Available();shop.Enabled=notBusy&&!signed;update.Enabled=notBusy&&offer!=null;logs.Enabled=true;language.Enabled=notBusy;uninstall.Enabled=notBusy;
        hint.Text=signup?"Создание аккаунта · email и пароль":"Игровой аккаунт · email или логин";
    }

    /// <summary>
    /// A call while another action runs returns at once, so double clicks or two buttons cannot
    /// overlap.
    /// </summary>
    private async Task Action(Func<Task> action)
    {
        if(busy)return;
        busy=true;ControlsState();
        // An IOException message is taken as a code, shown via Explain and logged; any other
        // exception shows a generic line and is not logged. The finally block always clears busy.
        try{await action();}
        catch(IOException exception){status.Text=Explain(exception.Message);LauncherLog.Line(status.Text);}
        catch(Exception){status.Text="Операция не завершена. Повторите позже.";}
        finally{busy=false;ControlsState();}
    }

    /// <summary>
    /// Needs both the remember setting and stored credentials, then signs in the same way as a
    /// manual sign-in; a failure surfaces through Action.
    /// </summary>
    private async Task Remembered()
    {
        if(!LauncherPaths.Remembered())return;
        SelectedCloudPilotSavedLoginV1 saved;
        if(!memory.TryRead(out saved))return;
        login.Text=saved.Login;password.Text=saved.Password;remember.Checked=true;
        await SignIn();
    }

    /// <summary>
    /// identity is cleared before the awaited logout, so a failing logout still leaves the form
    /// signed out; Action then reports the failure.
    /// </summary>
    private async Task ChangeAccount()
    {
        LauncherIdentityV1 previous=identity;identity=null;chaosBalance=-1;password.Clear();signup=false;
        if(previous!=null)await Task.Run(delegate{LauncherIdentityClientV1.Logout(previous.Token,true);});
        status.Text="Войдите в игровой аккаунт или создайте новый.";ShowOffers();
    }

    /// <summary>
    /// The field texts and signup are copied before Task.Run, because the worker must not read
    /// WinForms controls. If Register or SignIn throws, identity stays as it was.
    /// </summary>
    private async Task SignIn()
    {
        string name=login.Text,secret=password.Text;bool create=signup;status.Text=create?"Создаём аккаунт и проверяем вход…":"Проверяем вход…";
        LauncherIdentityV1 value=await Task.Run(delegate{return create?LauncherIdentityClientV1.Register(name,secret):LauncherIdentityClientV1.SignIn(name,secret,true);});
        // The login field is replaced with the login the server returned. The remember choice is
        // saved on every successful sign-in, even when the box is unchecked.
        identity=value;signup=false;login.Text=value.Login;LauncherPaths.SaveRemember(remember.Checked);
        // The stored password is the one typed here. saved stays true when remembering is off, so
        // the warning appears only on a refused save.
        bool saved=true;if(remember.Checked)saved=memory.SaveAfterVerifiedLogin(true,value.Login,secret);
        status.Text="Вход выполнен."+(saved?"":"\nWindows не разрешила сохранить пароль; текущий вход выполнен.");password.Clear();
        CodeState code=CodePlacement.Read();if(!code.NativePresent)status.Text+="\nКод клиента ещё не собран. Кнопка «Играть» закрыта.";
        // Loads the Chaos balance, then checks for a data release; each step ends in ShowOffers.
        await RefreshChaos();await OfferData();
    }

    /// <summary>
    /// Installs in three stages in order — signed base files, then content, then the optional data
    /// release — and then places the client code. The first two stages let their failures reach
    /// Action.
    /// </summary>
    private async Task Install()
    {
        if(identity==null)return;
        FolderBrowserDialog dialog=new FolderBrowserDialog();
        dialog.Description="Папка на одном диске NTFS. Нужно не меньше 12 ГБ (и около 9 ГБ на системном диске под кеш игры). Системные, общие, сетевые папки и ссылки не подходят.";dialog.ShowNewFolderButton=true;
        // Existing creates the suggested folder, falling back to its drive root or null, so the
        // dialog never starts on a missing path.
        dialog.SelectedPath=Existing(BaseContract.SuggestedRoot());
        using(dialog)
        {
            if(dialog.ShowDialog(this)!=DialogResult.OK)return;
            string root=BaseContract.Root(dialog.SelectedPath,true);
            // The folder is saved before the disk budget check, so it stays saved even when the
            // check throws.
            LauncherPaths.SaveRoot(root);
            DiskBudget.Check(root);
            status.Text="Проверяем подпись и место. База и контент остаются на одном томе.";
            HttpsBaseFiles source=new HttpsBaseFiles(LauncherEndpoints.Origin,identity.Token,LauncherEndpoints.Loopback);BaseDeliveryStore store=new BaseDeliveryStore(root,true);
            // The UI timer samples progress every 500 ms. Speed is the byte growth since the last
            // tick: 10 MB at 500 ms and 15 MB at 1000 ms gives 5 MB*1000/500 = 10 MB/s.
            Stopwatch clock=Stopwatch.StartNew();long markBytes=0,markMs=0;System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=500};
            timer.Tick+=delegate
            {
                long bytes=store.FinishedBytes;
                // Adds the size of the file being written. FileInfo can throw if the file
                // disappears after the Exists check; that tick then counts only finished files.
                try{if(!string.IsNullOrEmpty(store.CurrentFile)&&File.Exists(store.CurrentFile))bytes+=new FileInfo(store.CurrentFile).Length;}catch(IOException){}
                long now=clock.ElapsedMilliseconds;double speed=now>markMs?(bytes-markBytes)*1000.0/(now-markMs):0.0;markBytes=bytes;markMs=now;
                status.Text="База: "+Format(bytes)+" · "+Format(speed)+"/с";
            };
            timer.Start();
            try
            {
                // The timer is stopped and disposed in finally, so a failed base install leaves no
                // timer updating the status line.
                await Task.Run<BaseInstallResult>(delegate{return store.Install(source.Manifest(),source,DateTime.UtcNow,null);});
            }finally{timer.Stop();timer.Dispose();}
            status.Text="База проверена. Загружаем контент, можно продолжить оборванную загрузку…";
            clock.Restart();
            // shown and total are written by the content progress callback on the worker and read
            // by the UI tick.
            long shown=0,total=0;markBytes=0;markMs=0;
            timer=new System.Windows.Forms.Timer{Interval=500};
            timer.Tick+=delegate
            {
                long now=clock.ElapsedMilliseconds;double speed=now>markMs?(shown-markBytes)*1000.0/(now-markMs):0.0;markBytes=shown;markMs=now;
                status.Text="Контент: "+Format(shown)+(total>0?" из "+Format(total):"")+" · "+Format(speed)+"/с";
            };
            timer.Start();
            try
            {
                await Task.Run(delegate{return ContentRunner.Install(root,identity.Token,delegate(long done,long all){shown=done;total=all;});});
            }
            finally{timer.Stop();timer.Dispose();}
            // The client code is placed only after base and content finished without throwing.
            CodeState code=CodePlacement.Apply(root);
            // The data-release step is best effort: only PC062_STATIC_DATA propagates, and other
            // failures are logged while the install still reports success.
            try
            {
                DataOffer data=await Task.Run(delegate{return DataRelease.Check(identity.Token,root);});
                if(data!=null&&!data.Current)
                {
                    status.Text="Докачиваем данные игры с тестовым балансом…";
                    clock.Restart();shown=0;total=data.Bytes;markBytes=0;markMs=0;
                    System.Windows.Forms.Timer dataTimer=new System.Windows.Forms.Timer{Interval=500};
                    dataTimer.Tick+=delegate
                    {
                        long now=clock.ElapsedMilliseconds;double speed=now>markMs?(shown-markBytes)*1000.0/(now-markMs):0.0;markBytes=shown;markMs=now;
                        status.Text="Докачиваем данные игры с тестовым балансом… "+Format(shown)+(total>0?" из "+Format(total):"")+" · "+Format(speed)+"/с";
                    };
                    dataTimer.Start();
                    try{await Task.Run(delegate{return ContentRunner.InstallData(root,identity.Token,delegate(long done,long all){shown=done;total=all;});});}
                    finally{dataTimer.Stop();dataTimer.Dispose();}
                    // Runs only after InstallData returned, to prepare the freshly written data
                    // for the player.
                    await Task.Run(delegate{return PlayerHost.PrepareInstalledData(root);});
                }
            }
            catch(IOException exception){if(exception.Message=="PC062_STATIC_DATA")throw;LauncherLog.Line("install data-release "+exception.Message);}
            catch(Exception exception){LauncherLog.Line("install data-release "+exception.GetType().Name);}
            status.Text=code.NativePresent?"Файлы проверены. Можно нажимать «Играть».":"Файлы проверены. Код клиента ещё не собран, «Играть» закрыта.";
            // Crash handler files found in the base are reported but left in place.
            if(code.CrashHandlers.Length>0)status.Text+="\nВ базе есть обработчики сбоев Unity. Они оставлены на месте: подписанные файлы базы не переименовываются.";
            await OfferData();
        }
    }

    /// <summary>
    /// Resets the data offer and checks again only when signed in with a complete base; a failure
    /// hides the offer instead of reporting an error.
    /// </summary>
    private async Task OfferData()
    {
        dataOffer=null;
        string root=identity==null?null:LauncherPaths.SavedRoot();
        if(identity!=null&&!string.IsNullOrEmpty(root)&&LauncherPaths.BaseComplete(root))
        {
            try{dataOffer=await Task.Run(delegate{return DataRelease.Check(identity.Token,root);});}
            catch(Exception){dataOffer=null;}
        }
        ShowOffers();
    }

    /// <summary>
    /// Rebuilds the whole version label each time, so an offer that becomes null disappears from
    /// the text and the update button hides.
    /// </summary>
    private void ShowOffers()
    {
        List<string> lines=new List<string>{LauncherEndpoints.Origin+" · 1.1.0-tester.15"};
        if(chaosBalance>=0)lines.Add("Хаосы: "+chaosBalance.ToString(CultureInfo.CurrentCulture));
        if(offer!=null)
        {
            update.Text="Обновить до "+offer.Version;
            lines.Add("Доступна версия "+offer.Version);
            lines.Add(offer.Address);lines.Add("SHA-256 сверяется перед распаковкой.");
        }
        update.Visible=offer!=null;
        // Only an offer that is not current is listed; a null or current offer adds no line.
        if(dataOffer!=null&&!dataOffer.Current)
        {
            lines.Add("Доступны данные игры "+Format(dataOffer.Bytes)+".");
            lines.Add("SHA-256 сверяется перед установкой.");
        }
        version.Text=String.Join("\n",lines.ToArray());
    }

    /// <summary>
    /// Checks the offer, downloads the missing files, then checks again; the final message rests on
    /// the second check, not on the download returning.
    /// </summary>
    private async Task ApplyDataUpdate()
    {
        if(identity==null)return;
        string root=LauncherPaths.SavedRoot();
        // INSTALL_INCOMPLETE is raised as a code; Explain passes it to PlayerHost.Friendly.
        if(string.IsNullOrEmpty(root)||!LauncherPaths.BaseComplete(root))throw new IOException("INSTALL_INCOMPLETE");
        status.Text="Проверяем подписанные данные игры…";
        DataOffer fresh=await Task.Run(delegate{return DataRelease.Check(identity.Token,root);});
        dataOffer=fresh;
        ShowOffers();
        if(dataOffer==null){status.Text="Новых данных игры нет.";return;}
        if(dataOffer.Current){status.Text="Данные игры уже актуальны.";return;}
        status.Text="Данные игры: "+Format(dataOffer.Bytes)+". Загружаем недостающие файлы…";
        Stopwatch clock=Stopwatch.StartNew();long shown=0,total=dataOffer.Bytes,markBytes=0,markMs=0;
        System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=500};
        timer.Tick+=delegate
        {
            long now=clock.ElapsedMilliseconds;double speed=now>markMs?(shown-markBytes)*1000.0/(now-markMs):0.0;markBytes=shown;markMs=now;
            status.Text="Данные игры: "+Format(shown)+(total>0?" из "+Format(total):"")+" · "+Format(speed)+"/с";
        };
        timer.Start();
        try
        {
            await Task.Run(delegate{return ContentRunner.InstallData(root,identity.Token,delegate(long done,long all){shown=done;total=all;});});
        }
        finally{timer.Stop();timer.Dispose();}
        // A null or still-outdated offer after the download reports that the data update was not
        // confirmed.
        DataOffer recheck=await Task.Run(delegate{return DataRelease.Check(identity.Token,root);});
        dataOffer=recheck;
        ShowOffers();
        status.Text=dataOffer!=null&&dataOffer.Current?"Данные игры установлены. Можно запускать игру.":"Загрузка данных игры не подтвердилась. Повторите.";
    }

    /// <summary>
    /// Looks in the default location first (null path), and asks for a folder only if nothing is
    /// found there. chosen stays null for the default, and Import receives that same value.
    /// </summary>
    private async Task ImportOriginalAccount()
    {
        if(identity==null)return;
        if(!OriginalCacheImport.Available())throw new IOException("IMPORT_TOOL_MISSING");
        status.Text="Ищем локальный кеш оригинальной игры…";
        OriginalInspect found=await Task.Run(delegate{return OriginalCacheImport.Inspect(null);});
        // A failure without a code is reported as IMPORT_FAILED.
        if(!found.Ok)throw new IOException(found.Code??"IMPORT_FAILED");
        string chosen=null;
        if(!found.Found)
        {
            if(MessageBox.Show(this,"В стандартной папке кеш оригинальной игры не найден. Хотите выбрать папку с кешем (или копией профиля) вручную?","Перенос аккаунта из оригинала",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)
            {status.Text="Перенос аккаунта отменён.";return;}
            using(FolderBrowserDialog picker=new FolderBrowserDialog{Description="Папка с кешем оригинальной игры или копией профиля.",ShowNewFolderButton=false})
            {
                if(picker.ShowDialog(this)!=DialogResult.OK){status.Text="Перенос аккаунта отменён.";return;}
                chosen=picker.SelectedPath;
            }
            status.Text="Ищем локальный кеш оригинальной игры…";
            found=await Task.Run(delegate{return OriginalCacheImport.Inspect(chosen);});
            if(!found.Ok)throw new IOException(found.Code??"IMPORT_FAILED");
            if(!found.Found){status.Text="Кеш оригинальной игры не найден в выбранной папке.";return;}
        }
        // Stops without importing when the cache holds unwritten events, so the user can close the
        // other game and retry.
        if(found.NeedsOriginalClosed)
        {
            MessageBox.Show(this,"В кеше оригинала есть незаписанные события. Закройте оригинальную игру Invokers, подождите 5 секунд и нажмите «Перенести из оригинала» ещё раз.","Перенос аккаунта из оригинала",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            status.Text="Закройте оригинальную игру Invokers и повторите перенос.";return;
        }
        List<string> lines=new List<string>();
        if(!String.IsNullOrEmpty(found.PlayerName))lines.Add("Игрок: "+found.PlayerName);
        lines.Add("Уровень: "+found.Level.ToString(CultureInfo.CurrentCulture));
        lines.Add("Героев: "+found.HeroesCount.ToString(CultureInfo.CurrentCulture));
        lines.Add("Самоцветов: "+found.Gems.ToString(CultureInfo.CurrentCulture));
        if(!String.IsNullOrEmpty(found.LastModifiedIso))lines.Add("Дата кеша: "+found.LastModifiedIso);
        lines.Add("");
        lines.Add("Прогресс будет скопирован на ваш текущий тестовый аккаунт Velrivia (оригинальная игра не затрагивается; прошлый прогресс на тестовом сервере будет заменён). Продолжить?");
        if(MessageBox.Show(this,String.Join("\n",lines.ToArray()),"Перенос аккаунта из оригинала",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)
        {status.Text="Перенос аккаунта отменён.";return;}
        status.Text="Переносим аккаунт на сервер Velrivia…";
        string gameRoot=LauncherPaths.SavedRoot();
        // The target folder is passed only when the saved folder exists; otherwise Import gets
        // null.
        string targetRoot=!string.IsNullOrEmpty(gameRoot)&&Directory.Exists(gameRoot)?gameRoot:null;
        OriginalImportResult done=await Task.Run(delegate{return OriginalCacheImport.Import(identity.Token,chosen,targetRoot);});
        if(!done.Ok)throw new IOException(done.Code??"IMPORT_FAILED");
        status.Text="Аккаунт перенесён (уровень "+done.Level.ToString(CultureInfo.CurrentCulture)+", героев: "+done.HeroesCount.ToString(CultureInfo.CurrentCulture)+"). Нажмите «Играть»!";
    }

    /// <summary>
    /// Play is enabled only when signed in, so identity is set here. PlayerHost runs on a worker,
    /// and its progress texts are posted to the UI thread with BeginInvoke.
    /// </summary>
    private async Task Play()
    {
        string root=LauncherPaths.SavedRoot();
        if(string.IsNullOrEmpty(root))throw new IOException("INSTALL_INCOMPLETE");
        PlayResult result=await Task.Run(delegate{return PlayerHost.Run(identity,root,delegate(string text){BeginInvoke((Delegate)new Action(delegate{status.Text=text;}));});});
        status.Text=result.Message;
        if(result.CrashHandlers.Length>0)status.Text+="\nОбработчики сбоев Unity оставлены в базе без переименования.";
    }

    /// <summary>
    /// Shows a dry-run report first, then applies the uninstall with the chosen credential option.
    /// identity is cleared before the removal, and the old token is logged out afterwards with
    /// failures ignored.
    /// </summary>
    private async Task Uninstall()
    {
        CleanupReport report=await Task.Run(delegate{return Uninstaller.Run(new UninstallOptions{Apply=false});});
        using(UninstallDialog dialog=new UninstallDialog(report))
        {
            if(dialog.ShowDialog(this)!=DialogResult.OK){status.Text="Удаление отменено.";return;}
            bool credentials=dialog.Credentials;
            status.Text="Удаляем игру и данные…";
            LauncherIdentityV1 previous=identity;identity=null;chaosBalance=-1;
            CleanupReport done=await Task.Run(delegate{return Uninstaller.Run(new UninstallOptions{Apply=true,Credentials=credentials});});
            if(previous!=null)
            {
                try{await Task.Run(delegate{LauncherIdentityClientV1.Logout(previous.Token,true);});}
                catch(Exception){}
            }
            status.Text=Uninstaller.Summary(done);
            MessageBox.Show(this,status.Text,"Velrivia",MessageBoxButtons.OK,done.Errors.Count==0?MessageBoxIcon.Information:MessageBoxIcon.Warning);
            // The form closes only after a clean run. Close is posted because busy is still set
            // here, and a direct call would be cancelled by FormClosing.
            if(done.Errors.Count==0)BeginInvoke((Delegate)new Action(Close));
        }
    }

    /// <summary>
    /// Only downloads and unpacks the new launcher and shows where it went; nothing is started from
    /// here.
    /// </summary>
    private async Task ApplyUpdate()
    {
        if(offer==null)return;
        status.Text="Загружаем новую версию лаунчера…";
        string path=await Task.Run(delegate{return ChannelUpdate.Apply(offer);});
        status.Text="Обновление распаковано: "+path;
    }

    /// <summary>
    /// Any failure leaves the balance at -1, which ShowOffers hides rather than showing a wrong
    /// number.
    /// </summary>
    private async Task RefreshChaos()
    {
        chaosBalance=-1;
        if(identity==null)return;
        try
        {
            Dictionary<string,object> result=await Task.Run(delegate{return ChaosShop.Catalog(identity.Token);});
            chaosBalance=ChaosShop.BalanceOf(result);
        }
        catch(Exception){chaosBalance=-1;}
        ShowOffers();
    }

    /// <summary>
    /// The shop is a modal dialog run synchronously; a completed task lets it go through Action.
    /// The shop's balance is kept only when non-negative.
    /// </summary>
    private Task OpenShop()
    {
        if(identity==null)return Task.FromResult(0);
        using(ChaosShopForm shop=new ChaosShopForm(identity)){shop.ShowDialog(this);if(shop.Balance>=0)chaosBalance=shop.Balance;}
        ShowOffers();
        return Task.FromResult(0);
    }

    /// <summary>
    /// Returns the path after creating it if needed; if that fails, its drive root; if even that
    /// fails, null.
    /// </summary>
    private static string Existing(string path){try{if(!Directory.Exists(path))Directory.CreateDirectory(path);return path;}catch(Exception){try{return Path.GetPathRoot(path);}catch(Exception){return null;}}}
    /// <summary>
    /// Values under 1 MiB show as whole KB: 1536 bytes gives 2 КБ. Larger values show MB with one
    /// decimal: 3145728 gives 3.0 МБ, with the current culture's separator.
    /// </summary>
    private static string Format(double bytes){if(bytes<1048576.0){double kb=bytes/1024.0;return kb.ToString("0",CultureInfo.CurrentCulture)+" КБ";}return (bytes/1048576.0).ToString("0.0",CultureInfo.CurrentCulture)+" МБ";}
    /// <summary>
    /// Turns a failure code into a user message. The first matching check wins, and a code starting
    /// with MIGRATE_ keeps the code in the text.
    /// </summary>
    internal static string Explain(string code)
    {
        if(code=="BASE_DISK_SPACE"||code=="PLAYER_DATA_DISK_SPACE")return "Нужно не меньше 12 ГБ свободного места на одном диске NTFS.";
        if(code=="CACHE_DISK_SPACE")return "Нужно ещё около 9 ГБ свободного места на системном диске под кеш игры (папка AppData\\LocalLow).";
        if(code=="GAME_RUNNING")return "Сначала закройте игру Velrivia.";
        if(code=="LAUNCHER_RUNNING")return "Закройте другие окна Velrivia Launcher и повторите.";
        if(code=="PLAYER_DATA_RELEASE")return "Новых данных игры нет.";
        if(code=="PLAYER_DATA_USER_DATA")return "Файл уже содержит свои данные. Он оставлен на месте.";
        if(code=="BASE_SYSTEM_OR_SHARED_ROOT"||code=="BASE_LOCAL_ROOT_REQUIRED"||code=="BASE_FIXED_NTFS_REQUIRED")return "Эта папка не подходит. Нужен локальный NTFS, без системных, общих, сетевых путей и ссылок.";
        if(code=="GAME_SESSION_ACTIVE_ELSEWHERE")return "Сначала закройте запущенную игру Velrivia.";
        if(code=="IMPORT_TOOL_MISSING")return "Инструмент переноса аккаунта не найден.";
        if(code=="IMPORT_TIMEOUT")return "Перенос не успел завершиться. Повторите.";
        if(code=="IMPORT_PARSE"||code=="IMPORT_FAILED"||code=="IMPORT_TOOL_START")return "Перенос аккаунта не выполнен. Повторите позже.";
        if(!String.IsNullOrEmpty(code)&&code.StartsWith("MIGRATE_",StringComparison.Ordinal))return "Перенос остановлен ("+code+"). Оригинальная игра не изменена.";
        if(code=="NATIVE_CODE_MISSING"||code=="FENCE_DLL_MISSING"||code=="INSTALL_INCOMPLETE")return PlayerHost.Friendly(code);
        if(code=="BASE_ROOT_REQUIRED")return "Эта папка не подходит. Нажмите «Установить / продолжить» и выберите обычную папку, например D:\\Games\\Velrivia.";
        if(code=="BASE_FIXED_NTFS_REQUIRED")return "Нужен локальный диск NTFS (не флешка, не сетевой диск). Выберите папку на другом диске.";
        if(code=="BASE_LOCAL_ROOT_REQUIRED")return "Выберите папку на этом компьютере, не сетевую.";
        if(code=="BASE_SYSTEM_OR_SHARED_ROOT")return "Системные и общие папки (Windows, Program Files, Пользователи\\Общие) не подходят. Выберите, например, D:\\Games\\Velrivia.";
        // Any other code made only of capitals, digits and underscores gets a generic stop message
        // that includes the code, for example DISK_X.
        if(System.Text.RegularExpressions.Regex.IsMatch(code??"","^[A-Z0-9_]+$"))return "Операция остановлена ("+code+"). Уже скачанные файлы оставлены.";
        // An empty or null code gives the generic line, and any other text is returned unchanged.
        return String.IsNullOrEmpty(code)?"Операция не завершена.":code;
    }
}
