using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace BrareRia
{
    /// <summary>
    /// Abstract base that routes file and byte-array overloads of hashing, signing, checking and
    /// encryption to the stream overloads that subclasses implement, and that holds the selected
    /// signing certificate and its chain.
    /// </summary>
    public abstract class CPCrypto_Base
    {
        public virtual string Version
        {
            get
            {
                // In some hosts, such as unmanaged callers, there is no entry assembly, so the
                // calling assembly stands in for it.
                Assembly appEntry = Assembly.GetEntryAssembly();
                if(appEntry == null)
                    appEntry = Assembly.GetCallingAssembly();
                Assembly appExec = Assembly.GetExecutingAssembly();
                string sRes = "";
                if (appEntry != null)
                {
                    AssemblyName aname = appEntry.GetName();
                    sRes = aname.Name + " v. " + aname.Version?.ToString();
                    AssemblyConfigurationAttribute ca = appEntry.GetCustomAttributes(typeof(AssemblyConfigurationAttribute),
                        true).FirstOrDefault() as AssemblyConfigurationAttribute;
                    if (ca != null)
                        sRes += ca.Configuration;
                }
                else
                    sRes = "Unknown";
                // The executing assembly is added after " @ " only when it differs from the entry
                // assembly, so a library shows both names.
                if (appExec != appEntry)
                {
                    sRes += " @ ";
                    if (appExec != null)
                    {
                        AssemblyName aname = appExec.GetName();
                        sRes += aname.Name + " v. " + aname.Version?.ToString();
                        AssemblyConfigurationAttribute ca = appExec.GetCustomAttributes(typeof(AssemblyConfigurationAttribute),
                            true).FirstOrDefault() as AssemblyConfigurationAttribute;
                        if (ca != null)
                            sRes += ca.Configuration;
                    }
                    else
                        sRes += "Unknown";
                }
                return sRes;
            }
        }

        /// <summary>
        /// Хранилище для поиска сертификатов.
        /// Этот параметр влияет только на поиск сертификатов при обращении к функциям Check, CheckA, Encrypt и Decrypt,
        /// Sign и SignA всегда сертификат ищется в хранилище пользователя.
        /// </summary>
        public StoreLocation storeLocation
        {
            get
            {
                return _storeLocation;
            }
            set
            {
                _storeLocation = value;
                // LocalMachine forces Silent on, so that no dialogs appear in a machine context.
                // Setting CurrentUser afterwards does not turn Silent off again.
                if (_storeLocation == StoreLocation.LocalMachine)
                    Silent = true;
            }
        }
        StoreLocation _storeLocation;
        /// <summary>
        /// Не показывать диалогов
        /// </summary>
        public bool Silent { get; set; }
        /// <summary>
        /// Сертификат подписи
        /// </summary>
        public X509Certificate2 cert
        {
            get
            {
                return _cert;
            }
            protected set
            {
                // This is a reference comparison. Assigning the same instance again keeps the
                // current chain and writes no log.
                if (_cert != value)
                {
                    _cert = value;
                    if (_cert == null)
                    {
                        // Clearing the certificate also drops its chain, so chain is never left
                        // pointing at an old certificate.
                        _chain = null;
                        Trace.TraceInformation("Сброшен сертификат подписи");
                    }
                    else
                    {
                        // The chain is built in the machine context only for LocalMachine.
                        // Revocation is not checked, so this build is for logging only and does
                        // not reject the certificate.
                        _chain = new X509Chain(storeLocation == StoreLocation.LocalMachine);
                        _chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        // A false result from Build does not stop the assignment. It only puts
                        // "не" into the log line.
                        string invalidPrefix = _chain.Build(_cert) ? "" : "не";
                        string logStr = string.Format("Установлен {2}действительный сертификат подписи #{0} ({1})",
                            _cert.Thumbprint, _cert.Subject, invalidPrefix);
                        // Lines are appended to LastLog and never cleared here, so repeated
                        // assignments add up.
                        LastLog += logStr + "\n";
                        Trace.TraceInformation(logStr);
                        // Both the overall chain status and the status of each element are logged,
                        // so the failing link can be found.
                        foreach (X509ChainStatus status in _chain.ChainStatus)
                        {
                            logStr = string.Format("ChainStatus: {0} ({1})", status.Status, status.StatusInformation);
                            LastLog += logStr + "\n";
                            Trace.TraceInformation(logStr);
                        }
                        foreach (X509ChainElement el in _chain.ChainElements)
                        {
                            logStr = string.Format("ChainElement: {0} ({1})", el.Certificate, el.Information);
                            LastLog += logStr + "\n";
                            Trace.TraceInformation(logStr);
                            foreach (X509ChainStatus status in el.ChainElementStatus)
                            {
                                logStr = string.Format("ChainElementStatus: {0} ({1})", status.Status, status.StatusInformation);
                                LastLog += logStr + "\n";
                                Trace.TraceInformation(logStr);
                            }
                        }
                    }
                }
            }
        }
        X509Certificate2 _cert = null;
        /// <summary>
        /// Пароль контейнера закрытого ключа
        /// </summary>
        protected SecureString _ContPass = null;
        protected string _ContName = null;
        /// <summary>
        /// цепочка сертификата
        /// </summary>
        public X509Chain chain
        {
            get
            {
                return _chain;
            }
        }
        X509Chain _chain = null;
        protected ValidateCertificate m_val;
        protected LoadCertificate m_load;

        /// <summary>
        /// Получить лог последней операции
        /// </summary>
        public string LastLog { get; protected set; }

        /// <summary>
        /// Очистка кэша PIN-кодов сертификатов в криптопровайдере
        /// </summary>
        /// <param name="cert">Очищаемый сертификат</param>
        public abstract void ClearCachedPIN(X509Certificate2 cert);
        /// <summary>
        /// Найти подходящие сертификаты
        /// </summary>
        /// <param name="storeName">Хранилище сертификатов</param>
        /// <param name="findType">Критерий поиска</param>
        /// <param name="findValue">Значенние критерия поиска</param>
        /// <returns>Список подходящих действительных сертификатов</returns>
        protected List<X509Certificate2> GetCerts(StoreName storeName, X509FindType findType, object findValue)
        {
            List<X509Certificate2> lRes = new List<X509Certificate2>();
            X509Store store = new X509Store(storeName, storeLocation);
            try
            {
                store.Open(OpenFlags.ReadOnly);

                X509Certificate2Collection ccerts = store.Certificates.Find(findType, findValue, false);
                // КриптоПро не умеет с-ф, созданные для других УЦ
                if (ccerts.Count == 0 && findType == X509FindType.FindByThumbprint)
                {
                    foreach (X509Certificate2 cert in store.Certificates)
                    {
                        if (String.Compare(cert.Thumbprint, findValue as string, true) == 0)
                            ccerts.Add(cert);
                    }
                }
                foreach (X509Certificate2 ver in ccerts)
                {
                    // With no validator set, every certificate found is accepted.
                    if (m_val == null || m_val(ver))
                    {
                        // Только уникальные сертификаты
                        if (!lRes.Contains(ver))
                            lRes.Add(ver);
                    }
                }
            }
            finally
            {
                // The store is closed even when Find or the validator throws.
                store.Close();
            }
            return lRes;
        }


        /// <summary>
        /// Вычислить хэш
        /// </summary>
        /// <param name="fileName">Имя файла с данными</param>
        /// <param name="hashName">Новый файл с хэшем данных</param>
        public void Hash(string fileName, string hashName)
        {
            using (FileStream dataStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream hashStream = new FileStream(hashName, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                Hash(dataStream, hashStream);
            }
        }
        /// <summary>
        /// Вычислить хэш
        /// </summary>
        /// <param name="data">Данные</param>
        /// <returns>Значение хэша</returns>
        public byte[] Hash(byte[] data)
        {
            using (MemoryStream dataStream = new MemoryStream(data))
            using (MemoryStream hashStream = new MemoryStream())
            {
                Hash(dataStream, hashStream);
                // ToArray returns the whole buffer whatever the current position after Hash has
                // written.
                return hashStream.ToArray();
            }
        }
        /// <summary>
        /// Вычислить хэш ГОСТ Р 34.11-94 - ИД: 1.2.643.2.2.9
        /// </summary>
        /// <param name="file">Данные</param>
        /// <param name="hashOID">Идентификатор алгоритма</param>
        /// <returns>Значение хэша</returns>
        public abstract byte[] LowHash(Stream file, string hashOID = null); 
        
        /// <summary>
        /// Вычислить хэш ГОСТ Р 34.11-94 - ИД: 1.2.643.2.2.9
        /// </summary>
        /// <param name="data">Данные</param>
        /// <returns>Значение хэша</returns>
        public byte[] LowHash(byte[] data, string hashOID = null)
        {
            using (MemoryStream dataStream = new MemoryStream(data))
            {
                return LowHash(dataStream, hashOID);
            }
        }

        /// <summary>
        /// Вычислить хэш ГОСТ Р 34.11-94 - ИД: 1.2.643.2.2.9
        /// </summary>
        /// <param name="file">Данные</param>
        /// <returns>Значение хэша</returns>
        public byte[] LowHash(string file, string hashOID = null)
        {
            using (FileStream dataStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return LowHash(dataStream, hashOID);
            }
        }
        /// <summary>
        /// Вычислить хэш
        /// </summary>
        /// <param name="data">Входной поток данных</param>
        /// <param name="hash">Выходной поток хэша</param>
        public abstract void Hash(Stream file, Stream hash);
        
        /// <summary>
        /// Подписать данные
        /// </summary>
        /// <param name="fileName">Имя файла с данными</param>
        /// <param name="signName">Новый файл с подписью</param>
        /// <param name="mode">Что писать в подпись</param>
        /// <param name="TimeStampURL">URL TSP сервера</param>
        /// <param name="FileName">Имя файла</param>
        /// <param name="SignComment">Комментарий к подписи</param>
        /// <param name="AllowDuplicateSign">Разрешить дописывание в подпись данных, подписанных этим сертификатом</param>
        public void Sign(string fileName, string signName, SignCertIncludeMode mode, string TimeStampURL, string FileName, string SignComment, bool AllowDuplicateSign)
        {
            using (FileStream dataStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream signStream = new FileStream(signName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                Sign(dataStream, signStream, mode, TimeStampURL, FileName, SignComment, AllowDuplicateSign);
            }
        }
        /// <summary>
        /// Подписать данные
        /// </summary>
        /// <param name="data">Данные для подписи</param>
        /// <param name="mode">Что писать в подпись</param>
        /// <param name="TimeStampURL">URL TSP сервера</param>
        /// <param name="FileName">Имя файла</param>
        /// <param name="SignComment">Комментарий к подписи</param>
        /// <param name="AllowDuplicateSign">Разрешить дописывание в подпись данных, подписанных этим сертификатом</param>
        /// <returns>Подпись данных</returns>
        public byte[] Sign(byte[] data, SignCertIncludeMode mode, string TimeStampURL, string FileName, string SignComment, bool AllowDuplicateSign)
        {
            using (MemoryStream dataStream = new MemoryStream(data))
            using (MemoryStream signStream = new MemoryStream())
            {
                Sign(dataStream, signStream, mode, TimeStampURL, FileName, SignComment, AllowDuplicateSign);
                // The result is the whole output stream, including anything the implementation
                // wrote.
                return signStream.ToArray();
            }
        }
        /// <summary>
        /// Добавить подпись
        /// </summary>
        /// <param name="data">Данные для подписи</param>
        /// <param name="sign">Существующая подпись - к ней будет добавлена новая подпись</param>
        /// <param name="mode">Что писать в подпись</param>
        /// <param name="TimeStampURL">URL TSP сервера</param>
        /// <param name="FileName">Имя файла</param>
        /// <param name="SignComment">Комментарий к подписи</param>
        /// <param name="AllowDuplicateSign">Разрешить дописывание в подпись данных, подписанных этим сертификатом</param>
        /// <returns>Подпись данных</returns>
        public byte[] Sign(byte[] data, byte[] sign, SignCertIncludeMode mode, string TimeStampURL, string FileName, string SignComment, bool AllowDuplicateSign)
        {
            using (MemoryStream dataStream = new MemoryStream(data))
            using (MemoryStream signStream = new MemoryStream())
            {
                if (sign != null)
                {
                    // Existing signature bytes are written first and then rewound, so Sign reads
                    // them from the start. A null sign starts a new signature.
                    signStream.Write(sign, 0, sign.Length);
                    signStream.Seek(0, SeekOrigin.Begin);
                }
                Sign(dataStream, signStream, mode, TimeStampURL, FileName, SignComment, AllowDuplicateSign);
                return signStream.ToArray();
            }
        }
        /// <summary>
        /// Добавить подпись
        /// </summary>
        /// <param name="file">Входной поток данных</param>
        /// <param name="sign">Выходной поток подписи</param>
        /// <param name="mode">Что писать в подпись</param>
        /// <param name="TimeStampURL">URL TSP сервера</param>
        /// <param name="FileName">Имя файла</param>
        /// <param name="SignComment">Комментарий к подписи</param>
        /// <param name="AllowDuplicateSign">Разрешить дописывание в подпись данных, подписанных этим сертификатом</param>
        public abstract void Sign(Stream file, Stream sign, SignCertIncludeMode mode, string TimeStampURL, string FileName, string SignComment, bool AllowDuplicateSign);

        /// <summary>
        /// Добавить подпись
        /// </summary>
        /// <param name="fileName">Файл с данными для подписи</param>
        /// <param name="signName">Файл с существующей подпись - к ней будет добавлена новая подпись</param>
        /// <param name="Append">Дописать подпись в существующую подпись или создать новую</param>
        /// <param name="mode">Что писать в подпись</param>
        /// <param name="TimeStampURL">URL TSP сервера</param>
        /// <param name="FileName">Имя файла</param>
        /// <param name="SignComment">Комментарий к подписи</param>
        /// <param name="AllowDuplicateSign">Разрешить дописывание в подпись данных, подписанных этим сертификатом</param>
        public void SignA(string fileName, string signName, bool Append, SignCertIncludeMode mode, string TimeStampURL, string FileName, string SignComment, bool AllowDuplicateSign)
        {
            using (FileStream dataStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream signStream = new FileStream(signName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                SignA(dataStream, signStream, Append, mode, TimeStampURL, FileName, SignComment, AllowDuplicateSign);
            }
        }
        /// <summary>
        /// Добавить подпись
        /// </summary>
        /// <param name="data">Данные для подписи</param>
        /// <param name="Append">Дописать подпись в существующую подпись или создать новую</param>
        /// <param name="mode">Что писать в подпись</param>
        /// <param name="TimeStampURL">URL TSP сервера</param>
        /// <param name="FileName">Имя файла</param>
        /// <param name="SignComment">Комментарий к подписи</param>
        /// <param name="AllowDuplicateSign">Разрешить дописывание в подпись данных, подписанных этим сертификатом</param>
        /// <returns>Подпись</returns>
        public byte[] SignA(byte[] data, bool Append, SignCertIncludeMode mode, string TimeStampURL, string FileName, string SignComment, bool AllowDuplicateSign)
        {
            using (MemoryStream dataStream = new MemoryStream(data))
            using (MemoryStream signStream = new MemoryStream())
            {
                SignA(dataStream, signStream, Append, mode, TimeStampURL, FileName, SignComment, AllowDuplicateSign);
                return signStream.ToArray();
            }
        }
        /// <summary>
        /// Добавить подпись
        /// </summary>
        /// <param name="file">Входной поток данных</param>
        /// <param name="sign">Выходной поток подписи</param>
        /// <param name="Append">Дописать подпись в существующую подпись или создать новую</param>
        /// <param name="mode">Что писать в подпись</param>
        /// <param name="TimeStampURL">URL TSP сервера</param>
        /// <param name="FileName">Имя файла</param>
        /// <param name="SignComment">Комментарий к подписи</param>
        /// <param name="AllowDuplicateSign">Разрешить дописывание в подпись данных, подписанных этим сертификатом</param>
        public abstract void SignA(Stream file, Stream sign, bool Append, SignCertIncludeMode mode, string TimeStampURL, string FileName, string SignComment, bool AllowDuplicateSign);
        /// <summary>
        /// Контрподпись
        /// </summary>
        /// <param name="signName">Существующая подпись - к ней будет добавлена новая подпись</param>
        /// <param name="mode">Что писать в подпись</param>
        /// <param name="Signer">Идентификатор подписи для которой выполняется счётная подпись</param>
        public void CounterSign(string signName, SignCertIncludeMode mode, int Signer)
        {
            // OpenOrCreate means a missing file is passed on as an empty stream rather than
            // failing here.
            using (FileStream signStream = new FileStream(signName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                CounterSign(signStream, mode, Signer);
            }
        }
        /// <summary>
        /// Контрподпись
        /// </summary>
        /// <param name="data">Существующая подпись - к ней будет добавлена контрподпись</param>
        /// <param name="mode">Что писать в подпись</param>
        /// <param name="Signer">Идентификатор подписи для которой выполняется счётная подпись</param>
        /// <returns></returns>
        public byte[] CounterSign(byte[] data, SignCertIncludeMode mode, int Signer)
        {
            using (MemoryStream signStream = new MemoryStream())
            {
                // The existing signature is copied into a writable stream and rewound, so the
                // counter-signature can be read and written in the same buffer. A null data
                // argument throws here.
                signStream.Write(data, 0, data.Length);
                signStream.Seek(0, SeekOrigin.Begin);
                CounterSign(signStream, mode, Signer);
                return signStream.ToArray();
            }
        }

        /// <summary>
        /// Контрподпись
        /// </summary>
        /// <param name="sign">Выходной поток подписи</param>
        /// <param name="mode">Что писать в подпись</param>
        /// <param name="Signer">Идентификатор подписи для которой выполняется счётная подпись</param>
        public abstract void CounterSign(Stream sign, SignCertIncludeMode mode, int Signer);

        /// <summary>
        /// Проверить подпись
        /// </summary>
        /// <param name="fileName">Имя файла с данными</param>
        /// <param name="signName">Имя файла с подписью</param>
        /// <param name="CheckMode">Варианты проверки подписи</param>
        /// <param name="TryDecode">Попытаться декодировать подпись из base64 в случае ошибки чтения подписи</param>
        /// <param name="load">Параметры загрузки сертификатов</param>
        /// <returns>Параметры всех подписей</returns>
        public List<SignInfo> Check(string fileName, string signName, SignCheckMode CheckMode, bool TryDecode, LoadCertificate load = null)
        {
            // The temp file is created before anything is opened, so the finally block always has
            // a path to delete.
            string temp = Path.GetTempFileName();
            try
            {
                // An empty fileName passes a null data stream to Check. Only the signature file is
                // required.
                using (FileStream dataStream = string.IsNullOrEmpty(fileName) ? null : new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream signStream = new FileStream(signName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (TryDecode)
                    {
                        // Попытаемся декодировать base64
                        using (StreamReader sReader = new StreamReader(signStream))
                        {
                            using (FileStream tempSignStream = new FileStream(temp, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                            {
                                bool bDecodeRes = true;
                                try
                                {
                                    while (!sReader.EndOfStream)
                                    {
                                        string line = sReader.ReadLine();
                                        // Empty lines and lines starting with "--" are skipped, so
                                        // armor lines such as BEGIN/END markers do not stop the
                                        // decode. Every other line must be complete Base64 on its
                                        // own.
                                        if (string.IsNullOrEmpty(line) || line.StartsWith("--"))
                                            continue;
                                        byte[] data = Convert.FromBase64String(line);
                                        tempSignStream.Write(data, 0, data.Length);
                                    }
                                }
                                catch
                                {
                                    // Any line that fails to decode drops the whole decoded
                                    // result, and the original bytes are checked as they are. A
                                    // binary signature file usually lands here.
                                    bDecodeRes = false;
                                }
                                // The reader has consumed and buffered the source, so it is
                                // rewound before being used as the raw fallback. After this the
                                // reader is not used again.
                                signStream.Seek(0, SeekOrigin.Begin);
                                // The decoded copy is rewound so that Check reads it from the
                                // first byte.
                                tempSignStream.Seek(0, SeekOrigin.Begin);
                                // Returning inside the usings closes the temp stream before the
                                // finally block runs, which lets File.Delete succeed on the temp
                                // file.
                                return Check(dataStream, bDecodeRes ? tempSignStream : signStream, CheckMode, load);
                            }
                        }
                    }
                    return Check(dataStream, signStream, CheckMode, load);
                }
            }
            finally
            {
                // A temp file that cannot be deleted is left in place so that the check result is
                // not lost.
                try
                {
                    File.Delete(temp);
                }
                catch { }
            }
        }

        /// <summary>
        /// Проверить подпись
        /// </summary>
        /// <param name="data">Данные</param>
        /// <param name="sign">Подпись</param>
        /// <param name="CheckMode">Варианты проверки подписи</param>
        /// <param name="load">Параметры загрузки сертификатов</param>
        /// <returns>Параметры всех подписей</returns>
        public List<SignInfo> Check(byte[] data, byte[] sign, SignCheckMode CheckMode, LoadCertificate load = null)
        {
            using (MemoryStream dataStream = new MemoryStream(data))
            using (MemoryStream signStream = new MemoryStream(sign))
            {
                return Check(dataStream, signStream, CheckMode, load);
            }
        }
        /// <summary>
        /// Проверить подпись
        /// </summary>
        /// <param name="file">Входной поток данных</param>
        /// <param name="sign">Входной поток подписи</param>
        /// <param name="CheckMode">Варианты проверки подписи</param>
        /// <param name="load">Параметры загрузки сертификатов</param>
        /// <returns>Параметры всех подписей</returns>
        public abstract List<SignInfo> Check(Stream file, Stream sign, SignCheckMode CheckMode, LoadCertificate load = null);


        /// <summary>
        /// Проверить подпись
        /// </summary>
        /// <param name="fileSignName">Имя файла с подписью (включает в себя данные)</param>
        /// <param name="CheckMode">Варианты проверки подписи</param>
        /// <param name="dataName">Имя файла для записи данных (может быть null)</param>
        /// <param name="signsName">Имя файла для записи блоков сертификатов (может быть null)</param>
        /// <returns></returns>
        public List<SignInfo> CheckA(string fileSignName, SignCheckMode CheckMode, string dataName, string signsName)
        {
            string temp = Path.GetTempFileName();
            try
            {
                using (FileStream signStream = new FileStream(fileSignName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Попытаемся декодировать base64
                    using (StreamReader sReader = new StreamReader(signStream))
                    {
                        using (FileStream tempSignStream = new FileStream(temp, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                        {
                            // The output files are created, and truncated if they exist, even when
                            // decoding or checking later fails.
                            using (FileStream dataStream = string.IsNullOrEmpty(dataName) ? null : new FileStream(dataName, FileMode.Create, FileAccess.Write, FileShare.Read))
                            using (FileStream signsStream = string.IsNullOrEmpty(signsName) ? null : new FileStream(signsName, FileMode.Create, FileAccess.Write, FileShare.Read))
                            {
                                bool bDecodeRes = true;
                                try
                                {
                                    while (!sReader.EndOfStream)
                                    {
                                        string line = sReader.ReadLine();
                                        if (string.IsNullOrEmpty(line) || line.StartsWith("--"))
                                            continue;
                                        byte[] data = Convert.FromBase64String(line);
                                        tempSignStream.Write(data, 0, data.Length);
                                    }
                                }
                                catch
                                {
                                    bDecodeRes = false;
                                }
                                signStream.Seek(0, SeekOrigin.Begin);
                                tempSignStream.Seek(0, SeekOrigin.Begin);
                                // The same fallback applies as in Check. Output streams are null
                                // when their names are empty, so the implementation must treat
                                // null as "do not write".
                                return CheckA(bDecodeRes ? tempSignStream : signStream, CheckMode, dataStream, signsStream);
                            }
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    File.Delete(temp);
                }
                catch { }
            }
        }
        /// <summary>
        /// Проверить подпись
        /// </summary>
        /// <param name="signeddata">Файл с подписью (включает в себя данные)</param>
        /// <param name="CheckMode">Варианты проверки подписи</param>
        /// <param name="data">Данные, записанные в подпись</param>
        /// <returns></returns>
        public List<SignInfo> CheckA(byte[] signeddata, SignCheckMode CheckMode, out byte[] data)
        {
            using (MemoryStream signedDataStream = new MemoryStream(signeddata))
            using (MemoryStream dataStream = new MemoryStream())
            {
                List<SignInfo> res = CheckA(signedDataStream, CheckMode, dataStream, null);
                // The data is read out only after CheckA returns, so it holds everything the
                // implementation wrote.
                data = dataStream.ToArray();
                return res;
            }
        }
        /// <summary>
        /// Проверить подпись
        /// </summary>
        /// <param name="signeddata">Файл с подписью (включает в себя данные)</param>
        /// <param name="CheckMode">Варианты проверки подписи</param>
        /// <param name="data">Данные, записанные в подпись</param>
        /// <param name="sign">Сертификаты (цепочка сертификата каждой подписи)</param>
        /// <returns></returns>
        public List<SignInfo> CheckA(byte[] signeddata, SignCheckMode CheckMode, out byte[] data, out byte[] sign)
        {
            using (MemoryStream signedDataStream = new MemoryStream(signeddata))
            using (MemoryStream dataStream = new MemoryStream())
            using (MemoryStream signStream = new MemoryStream())
            {
                // Both outputs are filled during the one call, and an empty array means nothing
                // was written to that output.
                List<SignInfo> res = CheckA(signedDataStream, CheckMode, dataStream, signStream);
                data = dataStream.ToArray();
                sign = signStream.ToArray();
                return res;
            }
        }
        /// <summary>
        /// Проверить подпись
        /// </summary>
        /// <param name="filesign">Входной поток подписанных данных</param>
        /// <param name="CheckMode">Варианты проверки подписи</param>
        /// <param name="data">Выходной поток данных</param>
        /// <param name="signs">Выходной поток подписи</param>
        /// <param name="load">Параметры загрузки сертификатов</param>
        /// <returns>Параметры всех подписей</returns>
        public abstract List<SignInfo> CheckA(Stream filesign, SignCheckMode CheckMode, Stream data, Stream signs, LoadCertificate load = null);

        /// <summary>
        /// Проверить хэш
        /// </summary>
        /// <param name="fileName">Имя файла с данными</param>
        /// <param name="hashName">Имя файла с хэшем данных</param>
        /// <returns>Результат проверки хэша</returns>
        public bool CheckHash(string fileName, string hashName)
        {
            using (FileStream dataStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream hashStream = new FileStream(hashName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return CheckHash(dataStream, hashStream);
            }
        }
        /// <summary>
        /// Проверить хэш
        /// </summary>
        /// <param name="data">Данные</param>
        /// <param name="hash">Хэш</param>
        /// <returns>Результат проверки хэша</returns>
        public bool CheckHash(byte[] data, byte[] hash)
        {
            using (MemoryStream dataStream = new MemoryStream(data))
            using (MemoryStream hashStream = new MemoryStream(hash))
            {
                return CheckHash(dataStream, hashStream);
            }
        }
        /// <summary>
        /// Проверить хэш
        /// </summary>
        /// <param name="file">Входной поток данных</param>
        /// <param name="hash">Входной поток хэша</param>
        /// <returns>Результат проверки хэша</returns>
        public abstract bool CheckHash(Stream file, Stream hash);

        #region Облегчения для работы с сертификатами пользователей

        /// <summary>
        /// Зашифровать данные
        /// </summary>
        /// <param name="plainName">Имя файла открытых данных</param>
        /// <param name="encryptedName">Имя файла зашифрованных данных</param>
        /// <param name="sRcptThumbprints">Массив отпечатков сертификатов, для которых нужно выполнить шифрование</param>
        public void Encrypt(string plainName, string encryptedName, string[] sRcptThumbprints)
        {
            using (FileStream plainStream = new FileStream(plainName, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream encryptedStream = new FileStream(encryptedName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                Encrypt(plainStream, encryptedStream, sRcptThumbprints);
            }
        }
        /// <summary>
        /// Зашифровать данные
        /// </summary>
        /// <param name="bPack">Открытый текст</param>
        /// <param name="sRcptThumbprints">Массив отпечатков сертификатов, для которых нужно выполнить шифрование</param>
        /// <returns>Зашифрованные данные</returns>
        public byte[] Encrypt(byte[] bPack, string[] sRcptThumbprints)
        {
            using (MemoryStream plainStream = new MemoryStream(bPack))
            using (MemoryStream encryptedStream = new MemoryStream())
            {
                Encrypt(plainStream, encryptedStream, sRcptThumbprints);
                return encryptedStream.ToArray();
            }
        }
        /// <summary>
        /// Зашифровать данные
        /// </summary>
        /// <param name="plain">Входной поток открытого текста</param>
        /// <param name="encrypted">Входной поток зашифрованных данных</param>
        /// <param name="sRcptThumbprints">Массив отпечатков сертификатов, для которых нужно выполнить шифрование</param>
        public void Encrypt(Stream plain, Stream encrypted, string[] sRcptThumbprints)
        {
            // Each thumbprint is looked up in both AddressBook and My. A match in either one is
            // enough.
            List<X509Certificate2> lRcpts = new List<X509Certificate2>();
            foreach (string sThumb in sRcptThumbprints)
            {
                bool bFound = false;
                foreach (X509Certificate2 cert in GetCerts(StoreName.AddressBook, X509FindType.FindByThumbprint, sThumb))
                {
                    bFound = true;
                    // A certificate found in both stores is added once.
                    if (!lRcpts.Contains(cert))
                        lRcpts.Add(cert);
                }
                foreach (X509Certificate2 cert in GetCerts(StoreName.My, X509FindType.FindByThumbprint, sThumb))
                {
                    bFound = true;
                    if (!lRcpts.Contains(cert))
                        lRcpts.Add(cert);
                }
                // One missing thumbprint aborts the whole call before any encryption starts. An
                // empty array passes an empty recipient list on.
                if (!bFound)
                    throw new CPCrypto_PInvoke.CryptoException("Не удалось найти действительный сертификат получателя: '" + sThumb + "'");
            }
            // The thumbprint overload only gathers certificates and leaves the encryption to the
            // certificate-array overload.
            Encrypt(plain, encrypted, lRcpts.ToArray());
        }

        /// <summary>
        /// Зашифровать данные
        /// </summary>
        /// <param name="bPack">Открытый текст</param>
        /// <param name="sRcptCerts">Массив сертификатов, для которых нужно выполнить шифрование</param>
        /// <returns>Зашифрованные данные</returns>
        public byte[] Encrypt(byte[] bPack, X509Certificate2[] sRcptCerts)
        {
            using (MemoryStream plainStream = new MemoryStream(bPack))
            using (MemoryStream encryptedStream = new MemoryStream())
            {
                Encrypt(plainStream, encryptedStream, sRcptCerts);
                return encryptedStream.ToArray();
            }
        }

        /// <summary>
        /// Зашифровать данные
        /// </summary>
        /// <param name="plainName">Имя файла открытых данных</param>
        /// <param name="encryptedName">Имя файла зашифрованных данных</param>
        /// <param name="sRcptCerts">Массив сертификатов, для которых нужно выполнить шифрование</param>
        public void Encrypt(string plainName, string encryptedName, X509Certificate2[] sRcptCerts)
        {
            using (FileStream plainStream = new FileStream(plainName, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream encryptedStream = new FileStream(encryptedName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                Encrypt(plainStream, encryptedStream, sRcptCerts);
            }
        }
        
        /// <summary>
        /// Зашифровать данные
        /// </summary>
        /// <param name="plain">Входной поток открытого текста</param>
        /// <param name="encrypted">Входной поток зашифрованных данных</param>
        /// <param name="sRcptCerts">Массив сертификатов, для которых нужно выполнить шифрование</param>
        public abstract void Encrypt(Stream plain, Stream encrypted, X509Certificate2[] sRcptCerts);

        /// <summary>
        /// Расшифровать данные
        /// </summary>
        /// <param name="bPack">Зашифрованные данные</param>
        /// <returns>Открытые данные</returns>
        public byte[] Decrypt(byte[] bPack)
        {
            using (MemoryStream encryptedStream = new MemoryStream(bPack))
            using (MemoryStream plainStream = new MemoryStream())
            {
                Decrypt(encryptedStream, plainStream);
                return plainStream.ToArray();
            }
        }
        /// <summary>
        /// Расшифровать данные
        /// </summary>
        /// <param name="encrypted">Входной поток зашифрованных данных</param>
        /// <param name="plain">Входной поток открытого текста</param>
        public abstract void Decrypt(Stream encrypted, Stream plain);
        /// <summary>
        /// Расшифровать данные
        /// </summary>
        /// <param name="encryptedName">Имя файла зашифрованных данных</param>
        /// <param name="plainName">Имя файла открытых данных</param>
        public void Decrypt(string encryptedName, string plainName)
        {
            using (FileStream encryptedStream = new FileStream(encryptedName, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream plainStream = new FileStream(plainName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                // The temp path is created after both files are open, and it is deleted in the
                // finally block even when decryption throws.
                string temp = Path.GetTempFileName();
                try
                {
                    // Попытаемся декодировать base64
                    using (StreamReader sReader = new StreamReader(encryptedStream))
                    {
                        using (FileStream tempEncryptedStream = new FileStream(temp, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                        {
                            bool bDecodeRes = true;
                            try
                            {
                                while (!sReader.EndOfStream)
                                {
                                    string line = sReader.ReadLine();
                                    if (string.IsNullOrEmpty(line) || line.StartsWith("--"))
                                        continue;
                                    byte[] data = Convert.FromBase64String(line);
                                    tempEncryptedStream.Write(data, 0, data.Length);
                                }
                            }
                            catch
                            {
                                bDecodeRes = false;
                            }
                            // Rewind the source for the raw fallback, because the reader has
                            // already consumed it.
                            encryptedStream.Seek(0, SeekOrigin.Begin);
                            tempEncryptedStream.Seek(0, SeekOrigin.Begin);
                            // Decrypt takes the Base64-decoded copy only when every non-skipped
                            // line decoded. Otherwise it takes the original bytes.
                            Decrypt(bDecodeRes ? tempEncryptedStream : encryptedStream, plainStream);
                        }
                    }
                }
                finally
                {
                    try
                    {
                        File.Delete(temp);
                    }
                    catch { }
                }
            }
        }
        #endregion
        #region helpers

        /// <summary>
        /// Валидация сертификата
        /// </summary>
        /// <param name="cert">Проверяемый сертификат</param>
        /// <param name="sEKU">OID дополнительного использования сертификата открытого ключа 2.5.29.37 (должен совпадать с одним из расширенных назначений EKU)</param>
        /// <param name="chain">Кэш</param>
        /// <returns>Флаги ошибок</returns>
        protected X509ChainStatusFlags _ValidateCertificate(X509Certificate2 cert, string sEKU, ref X509Chain chain)
        {
            X509ChainStatusFlags sRes = X509ChainStatusFlags.NoError;
            // Chain policy is set only when the caller passes null. A cached chain passed back in
            // keeps its own policy and is rebuilt for this certificate.
            if (chain == null)
            {
                chain = new X509Chain(storeLocation == StoreLocation.LocalMachine);
                // Revocation is checked online for every element except the root, with up to 30
                // seconds for fetching revocation data.
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30); // max_timeout
            }
            // Алгоритм
            string alg = cert.GetKeyAlgorithm();
            // A key algorithm outside these three sets NotValidForUsage but does not stop the
            // remaining checks, so the flags can add up.
            if (alg != "1.2.643.2.2.19" &&      // для подписи
                alg != "1.2.643.7.1.1.1.1" &&   // GOST 12- 256-бит для подписи
                alg != "1.2.643.7.1.1.1.2")     // GOST 12- 512-бит для подписи
                sRes |= X509ChainStatusFlags.NotValidForUsage; // Не для использоваия с алг (а для обмена ключами)
            // Назначение сертификата
            if (!String.IsNullOrEmpty(sEKU))
            {
                X509EnhancedKeyUsageExtension eku = null;
                foreach (X509Extension ext in cert.Extensions)
                {
                    // Only the first extension with the EKU OID is used.
                    if (ext.Oid.Value == "2.5.29.37")
                    {
                        eku = ext as X509EnhancedKeyUsageExtension;
                        break;
                    }
                }
                // When an EKU is required but the certificate has no EKU extension, the result is
                // InvalidExtension rather than a policy error.
                if (eku == null)
                {
                    sRes |= X509ChainStatusFlags.InvalidExtension;
                }
                else
                {
                    bool bOidOK = false;
                    //eku.EnhancedKeyUsages 1.3.6.1.5.5.7.3.4 - 'Защищенная электронная почта'
                    foreach (Oid oid in eku.EnhancedKeyUsages)
                    {
                        // sEKU may list several OIDs separated by '|', and matching any one is
                        // enough. For example, "1.3.6.1.5.5.7.3.4|1.3.6.1.5.5.7.3.2" passes a
                        // certificate that has either usage.
                        foreach (string allowedEKU in sEKU.Split('|'))
                        {
                            bOidOK |= oid.Value == allowedEKU;
                        }
                    }
                    if (!bOidOK)
                        sRes |= X509ChainStatusFlags.InvalidPolicyConstraints;
                }
            }
            // Цепочка
            chain.Build(cert);
            foreach (X509ChainElement el in chain.ChainElements)
            {
                foreach (X509ChainStatus status in el.ChainElementStatus)
                {
                    // Element flags and chain flags are OR'd into one value. NoError is returned
                    // only when no check added a flag.
                    sRes |= status.Status;
                }
            }
            foreach (X509ChainStatus status in chain.ChainStatus)
            {
                sRes |= status.Status;
            }
            return sRes;
        }
        /// <summary>
        /// Декодировать RSA PrivateKey
        /// </summary>
        /// <param name="privkey">PrivateKey</param>
        /// <returns>Параметры ключа</returns>
        public static RSAParameters DecodeRSAPrivateKey(byte[] privkey)
        {
            // ASN1 -> ASN1 -> integers
            // parameters => see https://tools.ietf.org/html/rfc3447#page-46
            RSAParameters myRSAParams = new RSAParameters();
            //version = 1.2.840.113549.1.1.1 => rsaEncryption => rfc2313
            ASN1.Types.Base Seq = ASN1.Types.Base.NewClass(null, privkey[0]);
            using (MemoryStream mem = new MemoryStream(privkey))
                Seq.Load(mem);
            // Exactly nine children are accepted: version, modulus, public exponent, private
            // exponent, two primes, two exponents and the coefficient. Any other count is
            // rejected.
            if (Seq.m_aChilds.Count != 9)
                throw new Exception("Неверное число элементов!");
            ASN1.Types.Integer I = Seq.m_aChilds[0] as ASN1.Types.Integer;
            if (I == null)
                throw new Exception("Неверный тип элемента 0!");
            // The version must be a single zero byte. Any other version value is refused.
            if (I.m_aByteValue.Count != 1 || I.m_aByteValue[0] != 0)
                throw new Exception("Неверное значение элемента 0!");
            I = Seq.m_aChilds[1] as ASN1.Types.Integer;
            if (I == null)
                throw new Exception("Неверный тип элемента 1!");
            // The node holds the integer without leading zero bytes. RSAParameters needs D as long
            // as the modulus and the five CRT values half as long, so those are padded back.
            myRSAParams.Modulus = I.m_aByteValue.ToArray();
            int n = myRSAParams.Modulus.Length, h = (n + 1) / 2;
            I = Seq.m_aChilds[2] as ASN1.Types.Integer;
            if (I == null)
                throw new Exception("Неверный тип элемента 2!");
            myRSAParams.Exponent = I.m_aByteValue.ToArray();
            I = Seq.m_aChilds[3] as ASN1.Types.Integer;
            if (I == null)
                throw new Exception("Неверный тип элемента 3!");
            myRSAParams.D = PadRSAValue(I, n);
            I = Seq.m_aChilds[4] as ASN1.Types.Integer;
            if (I == null)
                throw new Exception("Неверный тип элемента 4!");
            myRSAParams.P = PadRSAValue(I, h);
            I = Seq.m_aChilds[5] as ASN1.Types.Integer;
            if (I == null)
                throw new Exception("Неверный тип элемента 5!");
            myRSAParams.Q = PadRSAValue(I, h);
            I = Seq.m_aChilds[6] as ASN1.Types.Integer;
            if (I == null)
                throw new Exception("Неверный тип элемента 6!");
            myRSAParams.DP = PadRSAValue(I, h);
            I = Seq.m_aChilds[7] as ASN1.Types.Integer;
            if (I == null)
                throw new Exception("Неверный тип элемента 7!");
            myRSAParams.DQ = PadRSAValue(I, h);
            I = Seq.m_aChilds[8] as ASN1.Types.Integer;
            if (I == null)
                throw new Exception("Неверный тип элемента 8!");
            myRSAParams.InverseQ = PadRSAValue(I, h);

            return myRSAParams;
        }
        /// <summary>
        /// The integer's bytes with zero bytes in front up to length.
        /// </summary>
        static byte[] PadRSAValue(ASN1.Types.Integer I, int length)
        {
            byte[] res = new byte[Math.Max(length, I.m_aByteValue.Count)];
            I.m_aByteValue.CopyTo(res, res.Length - I.m_aByteValue.Count);
            return res;
        }
        /// <summary>
        /// Декодировать массив байт открытого ключа SubjectPublicKeyInfo.SubjectPublicKey
        /// </summary>
        /// <param name="pubkey">Публичный ключ (SubjectPublicKeyInfo.SubjectPublicKey)</param>
        /// <returns>Параметры</returns>
        public static RSAParameters DecodeRSAPublicKey(byte[] pubkey)
        {
            // ASN1 -> ASN1 -> BitString -> ASN1 -> integers
            // parameters => see https://msdn.microsoft.com/en-us/library/windows/desktop/bb540804(v=vs.85).aspx :)
            RSAParameters myRSAParams = new RSAParameters();
            // NewClass chooses the node type from the leading tag byte, and Load then reads the
            // same buffer from offset 0, tag included. An empty array throws
            // IndexOutOfRangeException here, before any of the checks below.
            ASN1.Types.Base Seq = ASN1.Types.Base.NewClass(null, pubkey[0]);
            using (MemoryStream mem = new MemoryStream(pubkey))
                Seq.Load(mem);
            // The outer SEQUENCE must hold exactly an algorithm SEQUENCE with two children
            // followed by a BIT STRING. Only the BIT STRING is decoded further.
            if (Seq.m_aChilds.Count != 2)
                throw new Exception("Неверное число элементов!");
            ASN1.Types.Sequence S0 = Seq.m_aChilds[0] as ASN1.Types.Sequence;
            if (S0 == null)
                throw new Exception("Неверный тип элемента 0!");
            if (S0.m_aChilds.Count != 2)
                throw new Exception("Неверное число элементов элемента 0!");
            ASN1.Types.BitString B1 = Seq.m_aChilds[1] as ASN1.Types.BitString;
            if (B1 == null)
                throw new Exception("Неверный тип элемента 1!");
            // The type is picked from byte 1, not byte 0, because the first content byte of a BIT
            // STRING is the unused-bits count, so the nested SEQUENCE tag comes right after it.
            ASN1.Types.Base Seq1 = ASN1.Types.Base.NewClass(null, B1.m_aByteValue[1]);
            using (MemoryStream mem1 = new MemoryStream(B1.m_aByteValue.ToArray()))
            {
                // Skip that unused-bits byte so that Load starts at the nested SEQUENCE tag read
                // at index 1 above.
                mem1.Seek(1, SeekOrigin.Begin); // pass 0x00 byte
                Seq1.Load(mem1);
            }
            // The inner SEQUENCE must hold exactly two INTEGERs, the modulus first and the
            // exponent second.
            if (Seq1.m_aChilds.Count != 2)
                throw new Exception("Неверное число элементов элемента 1!");
            ASN1.Types.Integer I1 = Seq1.m_aChilds[0] as ASN1.Types.Integer;
            if (I1 == null)
                throw new Exception("Неверный тип элемента 0 элемента 1!");
            myRSAParams.Modulus = I1.m_aByteValue.ToArray();
            I1 = Seq1.m_aChilds[1] as ASN1.Types.Integer;
            if (I1 == null)
                throw new Exception("Неверный тип элемента 1 элемента 1!");
            myRSAParams.Exponent = I1.m_aByteValue.ToArray();

            return myRSAParams;
        }
        public static List<string> GetOIDsFromEncodedString(string encoded)
        {
            try
            {
                // A null string or one of odd length is rejected, because every byte needs two hex
                // digits. The exception is caught below, so the caller gets null.
                if (encoded == null || (encoded.Length % 2) == 1)
                    throw new Exception("Неверная длина строки");
                // Two characters make one byte. For example, "0A1B" gives the two bytes 0x0A and
                // 0x1B. A character that is not a hex digit throws FormatException, which is also
                // turned into null. An empty string gives an empty array, and reading data[0] then
                // throws, which also returns null.
                byte[] data = new byte[encoded.Length / 2];
                for (int i = 0; i < data.Length; i++)
                    data[i] = byte.Parse(encoded.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
                List<string> l = new List<string>();
                using (MemoryStream mem1 = new MemoryStream(data))
                {
                    // Only a SEQUENCE at the top level is accepted. Any other leading tag makes
                    // the cast give null, and that is rejected.
                    ASN1.Types.Sequence Seq1 = ASN1.Types.Base.NewClass(null, data[0]) as ASN1.Types.Sequence;
                    if (Seq1 == null)
                        throw new Exception("Неверный тип данных");
                    Seq1.Load(mem1);
                    foreach (ASN1.Types.Base child in Seq1.m_aChilds)
                    {
                        // Each direct child is added in its printable form. Nested children are
                        // not walked.
                        l.Add(child.GetPrintableValue(false));
                    }
                }
                return l;
            }
            catch (Exception e)
            {
                // Every parse failure is logged and reported as null, never as an exception, so
                // callers must check for null.
                Trace.TraceError("Не удалось разобрать строку {0}: {1}", encoded, e.ToString());
                return null;
            }
        }
        #endregion
    }
}
