using System;
using DRAVEVIO.Robotics.Paint.IO.FileServices.Local;

namespace DRAVEVIO.Robotics.Paint.IO.FileServices.Example
{
    /// <summary>
    /// Writes a text file, lists the folder and reads the text back, once in a local folder and
    /// once on the controller. Usage: Example &lt;host&gt; &lt;local-folder&gt;
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Run(new LocalFileServices(args[1]));
            Run(FileServicesFactory.CreateControllerFileServices(args[0]));
        }

        private static void Run(FileServices fileServices)
        {
            File file = fileServices.CreateFile("example.txt");
            File.WriteAllText(file, "Hello from IO.FileServices");
            foreach (FileInfo info in fileServices.GetDir(""))
            {
                Console.WriteLine(fileServices.CommunicationType + info.Path);
            }
            Console.WriteLine(fileServices.CommunicationType + File.ReadToEnd(fileServices.GetFile("example.txt").GetReadStream()));
        }
    }
}
