// Заглушка: замена программы поставщика TExpress_Podderjka.exe (ObnoNia-Помощник), которую ставит установщик.
// Установщик записывает ее версию файла (AssemblyFileVersion) в реестр и предлагает ее запустить.
using System;
using System.Reflection;

[assembly: AssemblyTitle("ObnoNia-Помощник (заглушка)")]
[assembly: AssemblyVersion("1.0.2.0")]
[assembly: AssemblyFileVersion("1.0.2.0")]

namespace TExpress_Podderjka
{
    static class Program
    {
        static void Main()
        {
            Console.WriteLine("ObnoNia-Помощник (заглушка) запущен");
        }
    }
}
