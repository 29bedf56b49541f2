// Тесты установщика (WindowsFormsApplication1): окно запускается как в программе (Program.Main),
// сервер обновлений - заглушка из stubs/update-server на 127.0.0.1, установщик идет к ней через http_proxy.
// Запускать под Xvfb, с HOME во временной папке и MONO_IOMAP=all:
//   xvfb-run -a dotnet test tests/Installer.Tests/Installer.Tests.csproj -e HOME="$(mktemp -d)" -e MONO_IOMAP=all
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    /// <summary>
    /// Each test runs the whole installer as its entry point would, against the stub update server,
    /// then inspects the files, registry, link, log and message boxes it produced. xUnit makes a
    /// new instance per test and runs the tests of one class one after another, which the shared
    /// Served folder, the process-wide http_proxy and the per-user state all depend on; the
    /// constructor resets that state before each test.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Exact text of the success box; tests compare the shown messages with it.
        /// </summary>
        const string Question = "Программа <ObnoNia-Помощник> успешно установлена. Запустить программу сейчас?";
        const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Pomochnik";
        static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        static readonly string Dir = Path.Combine(AppData, "ObnoNia", "ObnoNia-Помощник");
        static readonly string Log = Path.Combine(AppData, "Pomochnik.txt");
        //Путь ярлыка в Пуске, как его строит Form1 (под Mono папка Пуск - пустая строка, путь от корня)
        static readonly string LinkDir = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + (Environment.OSVersion.Version.Major > 5 ? "\\Programs" : "\\Программы");
        static readonly string Link = LinkDir + "\\ObnoNia\\ObnoNia-Помощник.lnk";
        /// <summary>
        /// Folder next to the test assembly that the stub server serves; Served is the subfolder
        /// whose files a finished install must mirror.
        /// </summary>
        static readonly string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        static readonly string Served = Path.Combine(Root, "upload", "pomoshnik", "Resources");
        /// <summary>
        /// Static, so the server starts once, on first use of the class, and serves every test.
        /// </summary>
        static readonly UpdateServer.Server Server = StartServer();

        readonly List<string> messages = new List<string>();//Тексты показанных окон сообщений
        /// <summary>
        /// Progress bar value at the moment the last message box was seen.
        /// </summary>
        int progressAtMessage;

        public InstallerTests()
        {
            // The constructor deletes folders, the log and a registry key of the current user, so
            // it refuses to run unless HOME points into the temp folder and MONO_IOMAP=all is set.
            if (!AppData.StartsWith(Path.GetTempPath()) || Environment.GetEnvironmentVariable("MONO_IOMAP") != "all")
                throw new InvalidOperationException("Нужны HOME во временной папке и MONO_IOMAP=all: dotnet test -e HOME=\"$(mktemp -d)\" -e MONO_IOMAP=all");
            Directory.CreateDirectory(AppData);
            if (Directory.Exists(Path.Combine(AppData, "ObnoNia"))) Directory.Delete(Path.Combine(AppData, "ObnoNia"), true);
            File.Delete(Log);
            // With false, no exception is thrown when the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            RemoveLink();
            // Set again for each test because ServerUnreachable points it at a dead port and the
            // variable is process-wide.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + Server.Port);
        }

        public void Dispose()
        {
            RemoveLink();
        }

        static void RemoveLink()//Ярлык установка кладет вне временной папки
        {
            if (Directory.Exists(LinkDir + "\\ObnoNia")) Directory.Delete(LinkDir + "\\ObnoNia", true);
            try { Directory.Delete(LinkDir); } catch (IOException) { }//Только если пустая
        }

        [Fact]
        public void Start_OpensWindowAndLogsStart()
        {
            string title = null;
            // Run only returns true once the UI thread ends, so the window must be closed here.
            Assert.True(Run(f => { title = f.Text; f.Close(); }));
            Assert.Equal("Установка ObnoNia-Помощник", title);
            Assert.Contains(" Успешный запуск установщика ", File.ReadAllText(Log));
        }

        [Fact]
        public void Install_NoFolder_FetchesFilesWritesLinkAndRegistry()
        {
            // No answers the run-now question, so the installed program is not started.
            Assert.True(Run(f => Click(f, "buttonInstall"), DialogResult.No));
            Assert.Equal(new[] { Question }, messages);
            // The success box must come only after the bar has reached 100.
            Assert.Equal(100, progressAtMessage);
            AssertInstalledAsServed();
            // Built with backslashes as the installer writes it, not with Path.Combine.
            string exe = AppData + "\\ObnoNia\\ObnoNia-Помощник\\TExpress_Podderjka.exe";
            // LinkTarget also checks that the link's size field equals the installed exe's size.
            Assert.Equal(exe, LinkTarget(Link, new FileInfo(Path.Combine(Dir, "TExpress_Podderjka.exe")).Length));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                Assert.Equal("1.0.2.0", key.GetValue("DisplayVersion"));
                Assert.Equal(AppData + "\\ObnoNia\\ObnoNia-Помощник", key.GetValue("InstallLocation"));
            }
        }

        [Fact]
        public void Update_OlderVersion_ReplacesFolder()
        {
            // An older install: ver.txt starting with 1,0,1, a Journal folder and a stray old.txt;
            // AssertInstalledAsServed then requires an exact match, so old.txt must be gone.
            Directory.CreateDirectory(Path.Combine(Dir, "Journal"));
            File.WriteAllText(Path.Combine(Dir, "ver.txt"), "1,0,1\r\nver.txt\r\n");
            File.WriteAllText(Path.Combine(Dir, "old.txt"), "старая версия");
            Assert.True(Run(f => Click(f, "buttonInstall"), DialogResult.No));
            Assert.Equal(new[] { Question }, messages);
            AssertInstalledAsServed();
        }

        [Fact]
        public void SameVersion_SaysCurrentAndCloses()
        {
            Directory.CreateDirectory(Dir);
            // Same ver.txt as the served one, so there is nothing newer to fetch.
            File.Copy(Path.Combine(Served, "ver.txt"), Path.Combine(Dir, "ver.txt"));
            Assert.True(Run(f => Click(f, "buttonInstall")));
            Assert.Equal(new[] { "Уже установлена актуальная версия!" }, messages);
            // Nothing else may appear in the folder.
            Assert.Equal(new[] { Path.Combine(Dir, "ver.txt") }, Directory.GetFileSystemEntries(Dir));
        }

        [Fact]
        public void ServerUnreachable_ShowsAndLogsError_InstallsNothing()
        {
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);//Порт, на котором никого нет
            closed.Start();
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port);
            // Start makes the system pick a free port; Stop frees it again, so connections to it
            // are refused.
            closed.Stop();
            // Cancel is pressed once the failure is in the log, letting the window close so Run
            // can return true.
            Assert.True(Run(f => Click(f, "buttonInstall"), DialogResult.OK, () => ReadLog().Contains(" Не удалось ")));
            string error = Assert.Single(messages);
            // The one message shown must also be in the log, after the same words.
            Assert.Contains(" Не удалось " + error, ReadLog());
            Assert.False(Directory.Exists(Path.Combine(AppData, "ObnoNia")));
        }

        [Theory]
        [InlineData("Journal/Journal.txt", false)]
        [InlineData("TExpress_Podderjka.exe", true)]
        public void FileMissingOnServer_ShowsErrorNotSuccess_LeavesNoLinkRegistryOrVersion(string missing, bool update)
        {
            if (update)
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(Path.Combine(Dir, "ver.txt"), "1,0,1\r\nver.txt\r\n");
            }
            string file = Path.Combine(Served, missing);
            // Hides the file by renaming it; finally puts it back even if Run throws, since later
            // tests serve the same folder.
            File.Move(file, file + ".hidden");
            try
            {
                // Waits for both the message box and the log entry before pressing Cancel.
                Assert.True(Run(f => Click(f, "buttonInstall"), DialogResult.OK, () => messages.Count > 0 && ReadLog().Contains(" Ошибка загрузки файла ")));
            }
            finally { File.Move(file + ".hidden", file); }
            // The single message must be an error, not the success question.
            Assert.NotEqual(Question, Assert.Single(messages));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
            Assert.False(File.Exists(Link));
            Assert.False(File.Exists(Path.Combine(Dir, "ver.txt")));//Следующий запуск установит заново
        }

        [Fact]
        public void Cancel_ClosesWindow()
        {
            Assert.True(Run(f => Click(f, "buttonCancel")));
            Assert.Empty(messages);
            Assert.DoesNotContain("Нажата кнопка Установить", File.ReadAllText(Log));
            Assert.False(Directory.Exists(Path.Combine(AppData, "ObnoNia")));
        }

        //Запускает установщик как Program.Main в своем потоке и, когда окно показано, вызывает act в потоке окна.
        //Окна сообщений (под Mono это формы) закрывает ответом answer; когда cancelWhen() - нажимает "Отмена".
        //true - окно закрылось, не дольше 60 с.
        bool Run(Action<Form> act, DialogResult answer = DialogResult.OK, Func<bool> cancelWhen = null)
        {
            // The installer assembly's entry point, invoked on its own STA thread because Windows
            // Forms needs a single-threaded apartment.
            MethodInfo main = typeof(WindowsFormsApplication1.Form1).Assembly.EntryPoint;
            Thread ui = new Thread(() => main.Invoke(null, null));
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Form form = null;
            HashSet<Form> seen = new HashSet<Form>();
            // Polls every 100 ms until the UI thread ends or 60 s have passed.
            for (DateTime end = DateTime.Now.AddSeconds(60); ui.IsAlive && DateTime.Now < end; Thread.Sleep(100))
            {
                // seen.Add is false for a form already handled, so each form is acted on once; a
                // created handle is needed before BeginInvoke.
                foreach (Form f in OpenForms().Where(f => f.IsHandleCreated && f.Visible && seen.Add(f)))
                {
                    if (f is WindowsFormsApplication1.Form1)
                    {
                        form = f;
                        // act runs on the form's own thread; the form is kept for reading the
                        // progress bar and for pressing Cancel.
                        f.BeginInvoke(act, f);
                        continue;
                    }
                    // Any other visible form is a message box, and its text is read from a private
                    // field by reflection.
                    messages.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                    progressAtMessage = ((ProgressBar)form.Controls["progressBar"]).Value;
                    // Setting DialogResult on a modal form closes it, as if the user had chosen
                    // answer.
                    f.BeginInvoke(new MethodInvoker(() => f.DialogResult = answer));
                }
                if (cancelWhen != null && cancelWhen())
                {
                    // Cleared so Cancel is pressed only once.
                    cancelWhen = null;
                    form.BeginInvoke(new MethodInvoker(() => Click(form, "buttonCancel")));
                }
            }
            return !ui.IsAlive;
        }

        static Form[] OpenForms()
        {
            try { return Application.OpenForms.Cast<Form>().ToArray(); }
            catch (InvalidOperationException) { return new Form[0]; }//Список менялся в другом потоке
        }

        /// <summary>
        /// PerformClick raises Click as a user would; callers run it on the form's thread through
        /// BeginInvoke.
        /// </summary>
        static void Click(Form form, string button)
        {
            ((Button)form.Controls[button]).PerformClick();
        }

        static string ReadLog()
        {
            try { return File.ReadAllText(Log); }
            catch (IOException) { return ""; }//Еще нет или пишется
        }

        static void AssertInstalledAsServed()//В папке установки ровно файлы сервера, Settings_IE.rar - под именем Settings_IE.reg
        {
            // Relative paths, with the separator after the folder cut off, sorted so both lists
            // compare regardless of listing order.
            string[] served = Directory.GetFiles(Served, "*", SearchOption.AllDirectories).Select(f => f.Substring(Served.Length + 1).Replace("Settings_IE.rar", "Settings_IE.reg")).OrderBy(f => f).ToArray();
            string[] installed = Directory.GetFiles(Dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(Dir.Length + 1)).OrderBy(f => f).ToArray();
            Assert.Equal(served, installed);
            foreach (string f in served)
                Assert.Equal(File.ReadAllBytes(Path.Combine(Served, f.Replace("Settings_IE.reg", "Settings_IE.rar"))), File.ReadAllBytes(Path.Combine(Dir, f)));
        }

        static string LinkTarget(string link, long targetSize)//Проверяет заголовок ярлыка и возвращает путь из LinkInfo
        {
            // Follows the Shell Link (.lnk) binary format: a 0x4C-byte header with its CLSID, link
            // flags at offset 20 and the target file size at offset 52.
            byte[] b = File.ReadAllBytes(link);
            Assert.Equal(0x4C, BitConverter.ToInt32(b, 0));
            Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(b.Skip(4).Take(16).ToArray()));
            Assert.Equal(0x82, BitConverter.ToInt32(b, 20));//HasLinkInfo | IsUnicode: аргументов и описания нет
            // The header field is a 32-bit unsigned value; read as uint it compares directly with
            // the long length.
            Assert.Equal(targetSize, BitConverter.ToUInt32(b, 52));
            int info = 0x4C;//LinkTargetIDList нет, сразу LinkInfo
            // The first four bytes of LinkInfo give its size, and the terminal block adds four
            // more.
            Assert.Equal(b.Length, info + BitConverter.ToInt32(b, info) + 4);//После LinkInfo только TerminalBlock
            // Offsets 16 and 28 in LinkInfo point to the local base path in ANSI and in UTF-16,
            // each counted from LinkInfo's start.
            int ansi = info + BitConverter.ToInt32(b, info + 16), ansiEnd = Array.IndexOf(b, (byte)0, ansi);
            int unicode = info + BitConverter.ToInt32(b, info + 28), unicodeEnd = unicode;
            while (b[unicodeEnd] != 0 || b[unicodeEnd + 1] != 0) unicodeEnd += 2;
            string path = Encoding.Unicode.GetString(b, unicode, unicodeEnd - unicode);
            // Both copies of the path must agree, the ANSI one decoded with Encoding.Default.
            Assert.Equal(path, Encoding.Default.GetString(b, ansi, ansiEnd - ansi));
            return path;
        }

        static UpdateServer.Server StartServer()
        {
            // Port argument 0; the port actually in use is read from Server.Port when http_proxy
            // is set.
            UpdateServer.Server server = new UpdateServer.Server(Root, 0);
            server.Start();
            return server;
        }
    }
}
