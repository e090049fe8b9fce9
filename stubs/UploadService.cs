// Заглушка (stand-in) клиентской библиотеки удаленного сервиса загрузки, которая недоступна.
// Только члены, которые вызывает NorveVia.WCFService. Хранилище - каталог на этой машине,
// названный по адресу сервиса, внутри системного временного каталога.
using System;
using System.IO;

namespace Keysystems.WCF.Common
{
    /// <summary>
    /// Параметры подключения к сервису
    /// </summary>
    public class ConnectionParams
    {
        public ConnectionParams(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }
    }

    /// <summary>
    /// Учетные данные пользователя сервиса
    /// </summary>
    public class CredentialInfo
    {
        public string UserName { get; set; }
    }
}

namespace Keysystems.WCF.UploadService.Client
{
    using Keysystems.WCF.Common;

    /// <summary>
    /// Клиент сервиса загрузки: хранит файлы в каталогах пользователей
    /// </summary>
    public class UploadService : IDisposable
    {
        private readonly string storeDir;

        public UploadService(ConnectionParams connectionParams, int bufferSize)
        {
            storeDir = Path.Combine(Path.GetTempPath(), Uri.EscapeDataString(connectionParams.Url));
        }

        public CredentialInfo Credentials { get; set; }

        /// <summary>
        /// Сохраняет копию локального файла в каталоге пользователя
        /// </summary>
        /// <returns>Имя сохраненного файла: пользователь\имя файла</returns>
        public string UploadFile(string localFile, bool overwrite, bool compress)
        {
            string[] parts = localFile.Split('\\', '/');
            string name = String.Format("{0}\\{1}", Credentials.UserName, parts[parts.Length - 1]);
            string target = StorePath(name);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(localFile, target, overwrite);
            return name;
        }

        /// <summary>
        /// Копирует сохраненный файл в targetFile. false, если файла нет
        /// </summary>
        public bool DownloadFile(string name, string targetFile, bool overwrite, bool decompress)
        {
            string source = StorePath(name);
            if (!File.Exists(source))
                return false;
            File.Copy(source, targetFile, overwrite);
            return true;
        }

        private string StorePath(string name)
        {
            return Path.Combine(storeDir, name.Replace('\\', Path.DirectorySeparatorChar));
        }

        public void Dispose()
        {
        }
    }
}
