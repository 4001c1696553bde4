// SUSTITUTO (stand-in) del juego (Main.exe) para probar BelriNor en esta máquina.
// Apunta en juego-registro.txt, dentro de su carpeta de trabajo, sus argumentos, la carpeta
// y los .ini de auto-login que encuentra allí, y deja una ventana abierta hasta que se cierra.
// Compilado con -define:PUERTA es la "puerta" (producto "BG Puerta").
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

#if PUERTA
[assembly: AssemblyProduct("BG Puerta")]
#else
[assembly: AssemblyProduct("Mu Online")]
#endif
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]

static class Juego
{
    [STAThread]
    static void Main(string[] args)
    {
        string dir = Environment.CurrentDirectory;
        using (StreamWriter w = File.AppendText(Path.Combine(dir, "juego-registro.txt")))
        {
            w.WriteLine("args: " + string.Join(" ", args));
            w.WriteLine("carpeta: " + dir);
            foreach (string ini in Directory.GetFiles(dir, "*.ini", SearchOption.AllDirectories))
                w.WriteLine("ini " + ini.Substring(dir.Length + 1) + ": " + File.ReadAllText(ini).Replace("\r", "").Replace("\n", " | "));
        }
        Application.Run(new Form { Text = "Mu Online (sustituto)", Width = 640, Height = 400 });
    }
}
