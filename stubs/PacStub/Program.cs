// STAND-IN for the PAC's web services: `mono PacStub.exe [prefix]`, http://localhost:8733/ when
// no prefix is given. It runs until it is stopped.
using System;
using System.Threading;

namespace PacStub
{
    class Program
    {
        static void Main(string[] args)
        {
            string prefijo = args.Length > 0 ? args[0] : "http://localhost:8733/";
            new ServidorPac(prefijo).Iniciar();
            Console.WriteLine("PAC de pruebas escuchando en " + prefijo);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
