/*
 * Runs Velopack's startup handling first, then starts the WPF application.
 */
using System;
using Velopack;

namespace BrilaVex
{
    public class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            VelopackApp.Build().Run();
            new App().Run();
        }
    }
}
