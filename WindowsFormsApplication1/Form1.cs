using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace WindowsFormsApplication1
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();

        }
        string[] stVersion;

        /// <summary>
        /// Only meaningful after LoadVer succeeds. If the first line cannot be parsed, it keeps its
        /// earlier value, which is 0 on the first run.
        /// </summary>
        int Vers;//Получаем из файла новую версию
        /// <summary>
        /// Set by LoadVer and LoadPo on any error that should stop the install, and read by Install
        /// after each call.
        /// </summary>
        bool ret = false;//Прими значение если получена ошибка и нет не обходимости продолжать
        //Создание файла с логом
        private string log = (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Pomochnik.txt");



        private void button3_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Copies the files of sourceDirName into destDirName, replacing files of the same name,
        /// and recurses into subfolders when copySubDirs is set. stop is 1 only when listing the
        /// source folders failed. After recursion the caller sees the stop of the last subfolder.
        /// </summary>
        private void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, out int stop)//Копирование файлов
        {

            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = null;
            // GetDirectories is called before any copying, so an unreadable or missing source
            // stops the copy before anything is written.
            stop = 0; //Метка для прекращения копирования файлов если исходная папка не найдена
            try//Попытка определиления новой папки
            {
                dirs = dir.GetDirectories();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                stop = 1;
            }
            if (stop == 0)//Если исходная папка найдена запускаем перемещение файлов
            {
                if (!dir.Exists)
                {
                    throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
                }

                if (!Directory.Exists(destDirName))//Проверка папки
                {
                    Directory.CreateDirectory(destDirName);
                }

                FileInfo[] files = dir.GetFiles();//Получаем данные по файлам
                foreach (FileInfo file in files)//Перебор файлов
                {

                    string temppath = Path.Combine(destDirName, file.Name);//Файл в старой директории
                    if (!File.Exists(temppath))//Проверка на наличи файла в дестинейшн папке
                    {

                        file.CopyTo(temppath, false);//Делаем копию в папку

                        // Each copied file adds 6 to the bar, so more than 16 files would pass the
                        // default Maximum of 100.
                        progressBar.Invoke(new MethodInvoker(() => { progressBar.Value = progressBar.Value + 6; }));//Шкала прогресса
                    }
                    else
                    {
                        // Deleting first lets CopyTo run with overwrite false in both branches.
                        File.Delete(temppath);//Если файл уже есть удаляем его
                        file.CopyTo(temppath, false);//Делаем копию в папку

                        progressBar.Invoke(new MethodInvoker(() => { progressBar.Value = progressBar.Value + 6; }));//Шкала прогресса
                    }
                }

                if (copySubDirs)//Проверка подкаталогов
                {
                    foreach (DirectoryInfo subdir in dirs)//Перебор ппапок в папке
                    {
                        string temppath = Path.Combine(destDirName, subdir.Name);//Получаем папку в папке
                        // The same out variable is passed down, so a failure in one subfolder is
                        // overwritten by the result of the next one.
                        DirectoryCopy(subdir.FullName, temppath, copySubDirs, out stop);//Рекурсия метода для просмотра вложенных папок
                    }
                }
            }
            else
            {
                MessageBox.Show("Возможно Вы не распаковали программу из архива перед запуском","Не найдена папка Resources");

                try
                {
                    // Close goes through Invoke so it runs on the UI thread when this method is
                    // called from a worker thread.
                    this.Invoke(new MethodInvoker(() => { Close(); }));//закрытие окна формы
                }
                catch (Exception ex) { File.AppendAllText(log, System.DateTime.Now.ToString() + ":" + ex.ToString() + " \r\n", Encoding.Default); }

                }
        }

        private void buttonCancel_Click(object sender, EventArgs e)//Кнопка отмены
        {
            Close();
        }

        /// <summary>
        /// On any download or read failure this sets ret. A bad first line is only reported, unless
        /// Double.Parse in that handler also throws. An empty file fails the same way through
        /// stVersion[0], and the outer catch then sets ret.
        /// </summary>
        private void LoadVer()//Загружаем с информацию об обновлении
        {
            //Получить папку временных файлов windows
            string TempPath = Path.GetTempPath();
            //Загружаем файл об версии в папку временных файлов.
            File.AppendAllText(log, System.DateTime.Now.ToString() + " Определение папки TEMP " + " \r\n", Encoding.Default);
            File.AppendAllText(log, System.DateTime.Now.ToString() + " " + TempPath + " \r\n", Encoding.Default);
            try
            {
                //Загружаем файл
                File.AppendAllText(log, System.DateTime.Now.ToString() + " Скачивание файла установки " + " \r\n", Encoding.Default);
                WebClient webClient = new WebClient();// Определени метода вэб загрузки

                Uri uri = new Uri("http://www.vendor.example/upload/pomoshnik/Resources/ver.txt"); //Определение страницы куда коннектиться
                IWebProxy proxy = WebRequest.GetSystemWebProxy(); //Определение системного прокси.
                webClient.Proxy = proxy;// Указание что будет использован системный прокси.

                //Если прокси требуют авторизации то нужно задать проверку авторизационных данных.
                //CredentialCache.DefaultCredentials - подставит текущего пользователя под котоырм идет загрузка
                //Если указать прямо логин пароль то могут возникнуть проблемы с установкой так как отличаются права доступа.
                webClient.Credentials = CredentialCache.DefaultCredentials;//Авторизация в вэб прокси сервере
                webClient.Proxy.Credentials = CredentialCache.DefaultCredentials;//Авторизация в вэб прокси сервере

                webClient.UseDefaultCredentials = true;

                webClient.DownloadFile(uri, TempPath + "/ver.txt");//Загрузка файла

                File.AppendAllText(log, System.DateTime.Now.ToString() + " Файла установки успешно загружен " + " \r\n", Encoding.Default);

                // Encoding.Default is the system ANSI code page, so non-ASCII folder or file names
                // in ver.txt must be saved in that code page.
                stVersion = File.ReadAllLines(TempPath + "/ver.txt", Encoding.Default);//Даем в начененную переменную данные из файла

                //Проверяем не является ли полученные данные версией
                try
                {
                    // Commas are removed before parsing, so "2,15" becomes "215" and compares as
                    // 215. The local ver.txt must use the same format for the comparison in
                    // Install to hold.
                    Vers = Convert.ToInt32(stVersion[0].Replace(",", null)); //Проверка являются ли данные в файле числом.
                    File.AppendAllText(log, System.DateTime.Now.ToString() + " Версия получена " + Vers.ToString() + "\r\n", Encoding.Default);
                }
                catch (Exception ex) { MessageBox.Show(Double.Parse(stVersion[0]).ToString(), ex.Message); File.AppendAllText(log, System.DateTime.Now.ToString() + ex.Message + " \r\n", Encoding.Default); }

            }
            catch (Exception ex) { MessageBox.Show((ex.InnerException ?? ex).Message); File.AppendAllText(log, System.DateTime.Now.ToString() + " Не удалось " + (ex.InnerException ?? ex).Message + " \r\n", Encoding.Default); ret = true;}
        }

        private void LoadPo()//Загружа с программу
        {
            //Загружем с сервера файлы журнала
            File.AppendAllText(log, System.DateTime.Now.ToString() + " Скачивание файлов установки с сервера ТЭ" + " \r\n", Encoding.Default);

            // The first line of stVersion is the version, so perv lets the loop skip exactly one
            // line.
            int perv = 0;
            //Создание метода вэб нагрузки
            WebClient webClient = new WebClient();

            //Указание авторизации в вэб прокси сервере

            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            webClient.Proxy = proxy;
            webClient.Credentials = CredentialCache.DefaultCredentials;
            webClient.Proxy.Credentials = CredentialCache.DefaultCredentials;
            webClient.UseDefaultCredentials = true;

            string MaybeDir = "";

            string FromPath = "http://www.vendor.example/upload/pomoshnik/Resources/";
            string ToPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ObnoNia\\ObnoNia-Помощник\\";
            // ToPath ends with a backslash, so BasePath does too. The prefix test in InsidePath
            // therefore cannot match a sibling folder whose name merely starts with the same text.
            string BasePath = Path.GetFullPath(ToPath);//Папка установки, за пределы которой файлы не пишутся


            //Перебор имен файлов в файл
            foreach (string st in stVersion)
            {
                if (perv == 0)//Первая строка содержит версию, ее пропускаем
                {
                    perv = 1;
                }
                else
                {
                    // Lines under three characters, including empty ones, make Substring throw
                    // here, outside every try in this method.
                    if (st.Substring(st.Length - 3, 3) == "dir")//Если строка,  означает что будет создана новая папака
                    {
                        try
                        {
                            // The folder name drops the last four characters, for example "Images
                            // dir" gives "Images". A second entry "Icons dir" then targets
                            // Images\Icons, not a sibling.
                            MaybeDir = st.Substring(0, st.Length - 4);//Получам название папки
                            // The return value is ignored and the call is kept for its throw. It
                            // must run before Directory.Delete so an entry with ".." cannot delete
                            // anything outside the install folder.
                            InsidePath(BasePath, ToPath + MaybeDir);//Папка должна находиться внутри папки установки

                            // An existing folder is removed with everything in it, so it holds
                            // only what the list downloads afterwards.
                            if (Directory.Exists(ToPath + MaybeDir))//Если указанная папка уже есть удаляем ее
                            {
                                Directory.Delete(ToPath + MaybeDir, true);

                            }

                            Directory.CreateDirectory(ToPath + MaybeDir);//Создаем новую папку
                            FromPath = FromPath + MaybeDir + "/";//Даем в переменную новый путь к папке в источники
                            ToPath = ToPath + MaybeDir + "\\";//Даем в переменную новый путь папке в назначение
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show((ex.InnerException ?? ex).Message);
                            File.AppendAllText(log, System.DateTime.Now.ToString() + " Ошибка оздания папки " + MaybeDir + " \r\n", Encoding.Default);
                            File.AppendAllText(log, System.DateTime.Now.ToString() + " " + (ex.InnerException ?? ex).Message + "\r\n", Encoding.Default);
                            ret = true;
                            // break abandons the remaining entries. ret tells Install to stop and
                            // remove ver.txt.
                            break;
                        }

                    }
                    else if (st == "Settings_IE.rar")
                    {
                        //Файл Settings_IE.rar сохраняется под именем Settings_IE.reg
                        string reg = "Settings_IE.reg";

                        File.AppendAllText(log, System.DateTime.Now.ToString() + " Скачивание файла: " + MaybeDir + "\\" + st + " \r\n", Encoding.Default);

                        //Перед каждой загрузкой файла информирование в окошке результата установки
                        labelStatus.Invoke(new MethodInvoker(() => { labelStatus.Text = "Загрузка файла: " + MaybeDir + "\\" + st; labelStatus.Refresh(); }));
                        try
                        {
                            // This target name is fixed, so no InsidePath check is made for it.
                            webClient.DownloadFile(FromPath + st, ToPath + reg);//Заглузка файла Settings_IE.reg

                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show((ex.InnerException ?? ex).Message);
                            File.AppendAllText(log, System.DateTime.Now.ToString() + " Ошибка загрузки файла " + MaybeDir + "\\" + st + " \r\n", Encoding.Default);
                            File.AppendAllText(log, System.DateTime.Now.ToString() + " " + (ex.InnerException ?? ex).Message + "\r\n", Encoding.Default);
                            ret = true;
                            break;
                        }
                    }
                    else
                    {//Перед каждой загрузкой файла информирование в окошке результата установки
                        File.AppendAllText(log, System.DateTime.Now.ToString() + " Скачивание файла: " + MaybeDir + "\\" + st + " \r\n", Encoding.Default);
                        labelStatus.Invoke(new MethodInvoker(() => { labelStatus.Text = "Загрузка файла: " + MaybeDir + "\\" + st; labelStatus.Refresh(); }));
                        try
                        {
                            // Checked before the download so an entry cannot write outside the
                            // install folder. An IOException from the check is handled like a
                            // failed download.
                            InsidePath(BasePath, ToPath + st);//Файл должен находиться внутри папки установки
                            webClient.DownloadFile(FromPath + st, ToPath + st);//Загрузка файла
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show((ex.InnerException ?? ex).Message);
                            File.AppendAllText(log, System.DateTime.Now.ToString() + " Ошибка загрузки файла " + MaybeDir + "\\" + st + " \r\n", Encoding.Default);
                            File.AppendAllText(log, System.DateTime.Now.ToString() + " " + (ex.InnerException ?? ex).Message + "\r\n", Encoding.Default);
                            ret = true;
                            break;
                        }

                    }
                    //Регулировка шкалы загрузки
                    progressBar.Invoke(new MethodInvoker(() => { progressBar.Value = progressBar.Value + 100 / stVersion.Length; }));//Шкала загрузки файлов
                    // The progress step above adds 100 / stVersion.Length in integer math, with
                    // the version line counted. For example, 21 lines give 4 per entry and 80
                    // after 20 entries. ProgressBar.Value must stay within 0 and Maximum, which
                    // the designer leaves at 100. This log line is written after every entry.
                    File.AppendAllText(log, System.DateTime.Now.ToString() + " Файлы успешно загружены " + " \r\n", Encoding.Default);
                }
            }
        }

        /// <summary>
        /// GetFullPath resolves "." and ".." before the check. The comparison ignores case because
        /// Windows paths do. The input is expected to lie under basePath, which must already be a
        /// full path.
        /// </summary>
        private static string InsidePath(string basePath, string path)//Проверка, что путь не выходит за папку установки
        {
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Путь вне папки установки: " + path);
            }
            return full;
        }

        private void buttonInstall_Click(object sender, EventArgs e)
        {
            // Disabling the button first stops a second click from starting another Install that
            // would share the ret, Vers and stVersion fields with the first.
            buttonInstall.Enabled = false;
            // The work runs on a separate thread so the window stays responsive, which is why
            // every control change inside Install goes through Invoke. This is a foreground
            // thread, so the process keeps running until Install returns, even after the form
            // closes.
            new System.Threading.Thread(() => //Все действия перенесены в поток
            {
              Install();

            }).Start();

        }


        /// <summary>
        /// The order is fixed: get the server version, compare it with the installed ver.txt, then
        /// delete, download, add the shortcut and add the uninstall entry. Any step that sets ret
        /// or returns early leaves later steps undone.
        /// </summary>
        void Install() //Установка или обновление помощника
        {
            //Сброс отказа установки
            ret = false;
            OperatingSystem osInfo = System.Environment.OSVersion;
            File.AppendAllText(log, System.DateTime.Now.ToString() + " Нажата кнопка Установить " + " \r\n", Encoding.Default);
            File.AppendAllText(log, System.DateTime.Now.ToString() + " Инфа по ПК: " + osInfo + " \r\n", Encoding.Default);

            //1.Загружаем файл ver.txt в папку temp для win
            LoadVer();
            if (ret)
            {
                return;// Нет смысла продолжать если нет возможности получить версию
            }
            //2.Если есть каталог ObnoNia-Помощник то проверяем файл ver.txt из temp папки и версию в каталоге
            if (Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ObnoNia\\ObnoNia-Помощник"))
            {
                //Не актуальная версия или нет файла ver.txt
                File.AppendAllText(log, System.DateTime.Now.ToString() + " Найден каталог ObnoNia-Экспресс " + " \r\n", Encoding.Default);


                // Stays 0 when the local ver.txt is missing or unreadable, so any positive server
                // version counts as newer.
                int localVers = 0;
                string[] stLocalVersion = null;
                //Получаем данные из файла в папке по умолчанию
                if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ObnoNia\\ObnoNia-Помощник\\ver.txt"))
                {
                    File.AppendAllText(log, System.DateTime.Now.ToString() + " Найден файл vet.txt " + " \r\n", Encoding.Default);

                    stLocalVersion = File.ReadAllLines(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ObnoNia\\ObnoNia-Помощник\\ver.txt", Encoding.Default);

                    //Проверяем не является ли полученные данные версией
                    try
                    {
                        // An empty local file makes stLocalVersion[0] throw into the handler
                        // below, so the version stays 0.
                        localVers = Convert.ToInt32(stLocalVersion[0].Replace(",", null)); //Проверка являются ли данные в файле числом.
                        File.AppendAllText(log, System.DateTime.Now.ToString() + " Версия получена " + localVers.ToString() + "\r\n", Encoding.Default);
                    }
                    catch (Exception ex) { MessageBox.Show(stLocalVersion.Length > 0 ? stLocalVersion[0] : "", ex.Message); File.AppendAllText(log, System.DateTime.Now.ToString() + ex.Message + " \r\n", Encoding.Default); }
                }



                // A missing local ver.txt forces a reinstall even when the versions would compare
                // equal.
                if (Vers > localVers || stLocalVersion == null)//Если версия в папке меньше обновления
                {
                    File.AppendAllText(log, System.DateTime.Now.ToString() + " Получено согласие на установку или обновление " + " \r\n", Encoding.Default);

                    //---Типо обновление---
                    //1.Удаляем старую папку

                    string PathSet = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ObnoNia\\ObnoNia-Помощник";
                    File.AppendAllText(log, System.DateTime.Now.ToString() + " Удаление папки ObnoNia-Помощник " + " \r\n", Encoding.Default);
                    try
                    {
                        // A recursive delete fails if any file is locked, for example by a helper
                        // that has not exited yet. Form1_Load only asks it to close, without
                        // waiting. In that case Install returns without ret and leaves the window
                        // open.
                        Directory.Delete(PathSet, true);
                        File.AppendAllText(log, System.DateTime.Now.ToString() + " Папка успешно удалена " + " \r\n", Encoding.Default);
                    }
                    catch (Exception ex)
                    {
                        File.AppendAllText(log, System.DateTime.Now.ToString() + " Не закрыта папака или запущен помощник " + " \r\n", Encoding.Default);
                        File.AppendAllText(log, System.DateTime.Now.ToString() + (ex.InnerException ?? ex).Message + " \r\n", Encoding.Default);
                        return;
                    }
                    //2.Создание папоки ObnoNia-Помощник с вложенными
                    Directory.CreateDirectory(PathSet);

                    File.AppendAllText(log, System.DateTime.Now.ToString() + " Создана новая папка для усановки ТП " + " \r\n", Encoding.Default);

                    //3Загружаем с сервера файлы журнала
                    LoadPo();
                    if (ret)
                    {
                        // The folder already exists, so deleting ver.txt makes the next run take
                        // the stLocalVersion == null branch and reinstall.
                        File.Delete(PathSet + "\\ver.txt");//Без ver.txt следующий запуск установит программу заново
                        return;//Не все файлы загружены, установка не завершена
                    }

                    buttonInstall.Invoke(new MethodInvoker(() => { buttonInstall.Enabled = false; }));//Кнопка устанвоки не активна

                    string PathIconM;//Папка с ярлыками в Пуске

                    //Для Windows Vista и выше папка Пуск называется Programs
                    if (osInfo.Version.Major > 5)
                    {
                        File.AppendAllText(log, System.DateTime.Now.ToString() + " Добавление ярлыков в Пуск " + " \r\n", Encoding.Default);
                        string PathIconDir = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "\\Programs\\ObnoNia";

                        //Создание папки с ярлыом в меню Пуск
                        if (!Directory.Exists(PathIconDir))
                        {
                            Directory.CreateDirectory(PathIconDir);
                        }
                        PathIconM = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "\\Programs\\ObnoNia\\ObnoNia-Помощник.lnk";
                    }
                    else
                    {//Для более старых версий Windows
                        File.AppendAllText(log, System.DateTime.Now.ToString() + " Добавление ярлыков в Пуск " + " \r\n", Encoding.Default);
                        string PathIconDir = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "\\Программы\\ObnoNia";

                        //Создание папки с ярлыом в меню Пуск
                        if (!Directory.Exists(PathIconDir))
                        {
                            Directory.CreateDirectory(PathIconDir);
                        }
                        PathIconM = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "\\Программы\\ObnoNia\\ObnoNia-Помощник.lnk";
                    }

                    //Добавление ярлыка в меню ПУСК
                    ShortCut.Create(PathSet + "\\TExpress_Podderjka.exe", PathIconM, "", "");

                    //Установка в раздел удаления программ
                    File.AppendAllText(log, System.DateTime.Now.ToString() + " Добавление информации в реестр " + " \r\n", Encoding.Default);
                    // If the executable was not in the download list, GetVersionInfo throws
                    // FileNotFoundException.
                    System.Diagnostics.FileVersionInfo myFileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ObnoNia\\ObnoNia-Помощник\\TExpress_Podderjka.exe");//Получаем данные о версии exe файла
                    try
                    {

                        // CreateSubKey opens the key when it exists, so a reinstall overwrites the
                        // same values. HKCU needs no administrator rights.
                        RegistryKey InstKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Pomochnik");
                        InstKey.SetValue("DisplayIcon", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ObnoNia\\ObnoNia-Помощник\\TExpress.ico");//Иконка в списке программ рядом с удалнием.
                        InstKey.SetValue("DisplayName", "ObnoNia-Помощник");//Имя программы

                        InstKey.SetValue("DisplayVersion", myFileVersionInfo.FileVersion);//Версия 

                        InstKey.SetValue("InstallLocation", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ObnoNia\\ObnoNia-Помощник");//Папка установки
                        InstKey.SetValue("Publisher", "ObnoNia");//Издатель
                        InstKey.SetValue("UninstallString", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ObnoNia\\ObnoNia-Помощник\\Uninstаll.exe");//Удалить
                        InstKey.SetValue("URLInfoAbout", "http://www.vendor.example/");//Ссылка
                        InstKey.SetValue("Size", "");
                        InstKey.Close();
                    }
                    catch (Exception ex) { MessageBox.Show(ex.Message); File.AppendAllText(log, System.DateTime.Now.ToString() + " Ошибка добавления в реестр " + " \r\n", Encoding.Default); File.AppendAllText(log, System.DateTime.Now.ToString() + " " + ex.Message + " \r\n", Encoding.Default); }//Ошибка установки

                    // Set to 100 outright because the integer steps seldom add up to it.
                    progressBar.Invoke(new MethodInvoker(() => { progressBar.Value = 100; }));

                    buttonInstall.Invoke(new MethodInvoker(() => { buttonInstall.Enabled = true; }));//Делаем кнопку устанвоки активной

                    File.AppendAllText(log, System.DateTime.Now.ToString() + " Программа успешно установлена " + " \r\n", Encoding.Default);
                    //Сообщение об успешной устновке
                    if (MessageBox.Show("Программа <ObnoNia-Помощник> успешно установлена. Запустить программу сейчас?", "ObnoNia-Помощник", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        File.AppendAllText(log, System.DateTime.Now.ToString() + " Получено разрешение на запуск ТП " + " \r\n", Encoding.Default);
                        //Запуск ТП
                        System.Diagnostics.Process myProcess = new System.Diagnostics.Process();
                        try
                        {
                            myProcess.StartInfo.UseShellExecute = true;
                            myProcess.StartInfo.FileName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ObnoNia\\ObnoNia-Помощник\\TExpress_Podderjka.exe";
                            myProcess.StartInfo.CreateNoWindow = true;
                            myProcess.Start();
                        }
                        catch (Exception ex)
                        {
                            File.AppendAllText(log, System.DateTime.Now.ToString() + " Ошибка запуска ТП " + " \r\n", Encoding.Default);
                            File.AppendAllText(log, System.DateTime.Now.ToString() + " " + ex.Message + " \r\n", Encoding.Default);
                            MessageBox.Show(ex.Message, "");
                        }
                        try
                        {
                            // Close must run on the UI thread. The catch keeps a failure here,
                            // such as a disposed form, from ending the worker thread with an
                            // unhandled exception.
                            this.Invoke(new MethodInvoker(() => { Close(); }));
                        }
                        catch (Exception ex) { File.AppendAllText(log, System.DateTime.Now.ToString() + ":" + ex.ToString() + " \r\n", Encoding.Default); }
                    }
                    else
                    {//Если отказались от запуска
                        File.AppendAllText(log, System.DateTime.Now.ToString() + " Получен отказ от запуска " + " \r\n", Encoding.Default);

                        try
                        {
                            this.Invoke(new MethodInvoker(() => { Close(); }));
                        }
                        catch (Exception ex) { File.AppendAllText(log, System.DateTime.Now.ToString() + ":" + ex.ToString() + " \r\n", Encoding.Default); }

                    }



                }
                else
                {//Если установлена актуальная версия то не качаем
                    File.AppendAllText(log, System.DateTime.Now.ToString() + " Уже установлена актуальная версия " + " \r\n", Encoding.Default);
                    MessageBox.Show("Уже установлена актуальная версия!");

                    try
                    {
                        this.Invoke(new MethodInvoker(() => { Close(); }));
                    }
                    catch (Exception ex) { File.AppendAllText(log, System.DateTime.Now.ToString() + ":" + ex.ToString() + " \r\n", Encoding.Default); }

                }
            }
            else
            {//Если папка установки отсутствует
                File.AppendAllText(log, System.DateTime.Now.ToString() + " Каталог Т-Помощник отсутствует " + " \r\n", Encoding.Default);


                // Same path as the update branch, so the later InsidePath checks and the registry
                // values match either way.
                string PathPoM = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ObnoNia\\ObnoNia-Помощник";

                //Создаем каталог установки
                if (!Directory.Exists(PathPoM))
                {
                    Directory.CreateDirectory(PathPoM);
                    File.AppendAllText(log, System.DateTime.Now.ToString() + " Создание каталога Т-Помощник " + " \r\n", Encoding.Default);

                }





                //Качаем файлы программы
                LoadPo();
                if (ret)
                {
                    // Same reason as in the update branch: without ver.txt the next run
                    // reinstalls.
                    File.Delete(PathPoM + "\\ver.txt");//Без ver.txt следующий запуск установит программу заново
                    return;//Не все файлы загружены, установка не завершена
                }


                buttonInstall.Invoke(new MethodInvoker(() => { buttonInstall.Enabled = false; }));//Кнопку устанвоки делаем не активной

                string PathIcon;//Папка ярлыка в Пуске

                //Изменения для Windows Vista и выше
                if (osInfo.Version.Major > 5)
                {
                    File.AppendAllText(log, System.DateTime.Now.ToString() + " Добавление ярлыков в Пуск " + " \r\n", Encoding.Default);
                    string PathIconDir = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "\\Programs\\ObnoNia";

                    //Создание папки с ярлыом в меню Пуск
                    if (!Directory.Exists(PathIconDir))
                    {
                        Directory.CreateDirectory(PathIconDir);
                    }
                    PathIcon = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "\\Programs\\ObnoNia\\ObnoNia-Помощник.lnk";
                }
                else
                {
                    File.AppendAllText(log, System.DateTime.Now.ToString() + " Добавление ярлыков в Пуск " + " \r\n", Encoding.Default);
                    string PathIconDir = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "\\Программы\\ObnoNia";

                    //Создание папки с ярлыом в меню Пуск
                    if (!Directory.Exists(PathIconDir))
                    {
                        Directory.CreateDirectory(PathIconDir);
                    }
                    PathIcon = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + "\\Программы\\ObnoNia\\ObnoNia-Помощник.lnk";
                }

                //Добавляем ярлык в меню пуск
                ShortCut.Create(PathPoM + "\\TExpress_Podderjka.exe", PathIcon, "", "");


                //Установка в раздел удаления программ
                try
                {
                    File.AppendAllText(log, System.DateTime.Now.ToString() + " Добавление информации в реестр " + " \r\n", Encoding.Default);
                    // Inside the try here, so a missing executable skips the registry entry
                    // instead of stopping Install.
                    System.Diagnostics.FileVersionInfo myFileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ObnoNia\\ObnoNia-Помощник\\TExpress_Podderjka.exe");//Получение данных о версии
                    RegistryKey InstKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Pomochnik");

                    InstKey.SetValue("DisplayIcon", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ObnoNia\\ObnoNia-Помощник\\TExpress.ico");//Иконка программы в списке программ(используется, если есть желание вывести список установленных программ)
                    InstKey.SetValue("DisplayName", "ObnoNia-Помощник");//Имя программы в меню
                    InstKey.SetValue("DisplayVersion", myFileVersionInfo.FileVersion);//Версия программы
                    InstKey.SetValue("InstallLocation", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ObnoNia\\ObnoNia-Помощник");//Папка установки
                    InstKey.SetValue("Publisher", "ObnoNia");//Издатель
                    InstKey.SetValue("UninstallString", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ObnoNia\\ObnoNia-Помощник\\Uninstаll.exe");//Что должен делать деинсталятор при запуске
                    InstKey.SetValue("URLInfoAbout", "http://www.vendor.example/");//Ввернутся на сайт компании разработчика
                    InstKey.SetValue("Size", "");
                    InstKey.Close();
                }
                catch (Exception ex) { 
                    MessageBox.Show(ex.Message);
                    File.AppendAllText(log, System.DateTime.Now.ToString() + " Ошибка добавления в реестр " + " \r\n", Encoding.Default);
                    File.AppendAllText(log, System.DateTime.Now.ToString() + " " + ex.Message + " \r\n", Encoding.Default); }//Файл лога


                // Set to 100 outright because the integer steps seldom add up to it.
                progressBar.Invoke(new MethodInvoker(() => { progressBar.Value = 100; }));//Запись значения в кнопку прогресса загрузки

                buttonInstall.Invoke(new MethodInvoker(() => { buttonInstall.Enabled = true; }));//изменяем свойство кнопку устанвоки, она становится доступной
                if (MessageBox.Show("Программа <ObnoNia-Помощник> успешно установлена. Запустить программу сейчас?", "ObnoNia-Помощник", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    File.AppendAllText(log, System.DateTime.Now.ToString() + " Получено разрешение на запуск ТП " + " \r\n", Encoding.Default);

                    //Запуск ТП
                    System.Diagnostics.Process myProcess = new System.Diagnostics.Process();
                    try
                    {
                        myProcess.StartInfo.UseShellExecute = true;
                        myProcess.StartInfo.FileName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ObnoNia\\ObnoNia-Помощник\\TExpress_Podderjka.exe";
                        myProcess.StartInfo.CreateNoWindow = true;
                        myProcess.Start();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "");
                        File.AppendAllText(log, System.DateTime.Now.ToString() + " Ошибка запуска ТП " + " \r\n", Encoding.Default);//Ошибка приложения
                        File.AppendAllText(log, System.DateTime.Now.ToString() + " " + ex.Message + " \r\n", Encoding.Default);
                    }
                    try
                    {
                        this.Invoke(new MethodInvoker(() => { Close(); }));
                    }
                    catch (Exception ex) { File.AppendAllText(log, System.DateTime.Now.ToString() + ":" + ex.ToString() + " \r\n", Encoding.Default); }
                }
                else
                {//Если нет, окно установки закрывается
                    File.AppendAllText(log, System.DateTime.Now.ToString() + " Получен отказ от запуска " + " \r\n", Encoding.Default);

                    try
                    {
                        this.Invoke(new MethodInvoker(() => { Close(); }));
                    }
                    catch (Exception ex) { File.AppendAllText(log, System.DateTime.Now.ToString() + ":" + ex.ToString() + " \r\n", Encoding.Default); }

                }



            }

            if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\Pomochnik.exe"))//Удалить файл инсталятор с рабочего стола.
            {

                File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Pomochnik.exe");

            }

        }

        private void Form1_Load(object sender, EventArgs e)
        {




            try
            {
                //Информирование о запуске установки
                File.AppendAllText(log, System.DateTime.Now.ToString() + " Успешный запуск установщика " + " \r\n", Encoding.Default);
            }
            catch (Exception ex) { MessageBox.Show((ex.InnerException ?? ex).Message); }

            //Проверка активности установщика
            if (System.Diagnostics.Process.GetProcessesByName("Sеtup").Length > 1)
            {
                MessageBox.Show("Установщик уже запущен", "Внимание");//Что уже запущен программа
                File.AppendAllText(log, System.DateTime.Now.ToString() + " Установщик уже запущен. Окно установки закрыто " + " \r\n", Encoding.Default);
                // Closing from Load ends the form before it is shown. The rest of Load is skipped
                // by the else.
                this.Close();
            }else
            {
                //закрытие ТП
                System.Diagnostics.Process[] localByName = System.Diagnostics.Process.GetProcessesByName("TExpress_Podderjka"); //Проверка запущен ли Помощник
                foreach (var p in localByName) //закрываем процессы TExpress_Podderjka.exe
                {
                    // Each process has its own try, so access denied or an already exited process
                    // does not stop the rest of the loop.
                    try
                    {
                        if (p.Responding)
                        {                                           //проверяем, отвечает ли процесс TExpress_Podderjka.exe
                            // CloseMainWindow only posts a close request and returns at once. The
                            // process may still hold files when Install later deletes the folder.
                            p.CloseMainWindow();                    //Если отвечает закрываем
                        }
                        else
                        {
                            // Kill is reserved for processes that do not respond, so a working
                            // helper gets the chance to close normally.
                            p.Kill();                               //Если "зависший" убивем
                        }
                    }
                    catch (Exception ex) { MessageBox.Show(ex.Message); }//Исключения
                }
            }


          

        }






    }
}
