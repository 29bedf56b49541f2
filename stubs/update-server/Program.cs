// Заглушка: замена сервера обновлений поставщика (http://www.vendor.example/) для тестов и запуска на этой машине.
// Работает как HTTP-прокси на 127.0.0.1 (установщик приходит к нему через http_proxy): принимает GET
// с абсолютным URL в строке запроса и отдает файл из папки по пути URL, например
// http://www.vendor.example/upload/pomoshnik/Resources/ver.txt -> <папка>/upload/pomoshnik/Resources/ver.txt.
// Нет файла - 404. Запуск: UpdateServer.exe <порт> <папка>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UpdateServer
{
    public class Server
    {
        private readonly string root;
        private readonly TcpListener listener;

        public Server(string folder, int port)//port 0 - любой свободный
        {
            root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; }//Сервер остановлен
                    ThreadPool.QueueUserWorkItem(_ => { try { Serve(client); } catch (IOException) { } });//Клиент оборвал соединение
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string request = reader.ReadLine() ?? "";
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }//Заголовки не нужны

                string[] parts = request.Split(' ');
                Uri url;
                int status;
                byte[] body;
                if (parts.Length != 3 || parts[0] != "GET" || !Uri.TryCreate(parts[1], UriKind.Absolute, out url))
                {
                    status = 400;
                    body = Encoding.ASCII.GetBytes("Bad Request");
                }
                else
                {
                    string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/')));
                    if (file.StartsWith(root, StringComparison.Ordinal) && File.Exists(file))
                    {
                        status = 200;
                        body = File.ReadAllBytes(file);
                    }
                    else
                    {
                        status = 404;
                        body = Encoding.ASCII.GetBytes("Not Found");
                    }
                }
                Console.WriteLine(request + " -> " + status);

                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + (status == 200 ? " OK" : status == 404 ? " Not Found" : " Bad Request") +
                    "\r\nContent-Type: application/octet-stream\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("UpdateServer.exe <порт> <папка>");
                return 2;
            }
            Server server = new Server(args[1], int.Parse(args[0]));
            server.Start();
            Console.WriteLine("UpdateServer: прокси на 127.0.0.1:" + server.Port + ", файлы из " + args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
