using System;

namespace Ejemplo
{
    /// <summary>
    /// A calling program: the settings string is the one argument.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            DalroFen.DalroFen dalroFen = new DalroFen.DalroFen(args.Length > 0 ? args[0] : "");
            dalroFen.AsignarAccion();
            Console.WriteLine("Ack: " + dalroFen.Ack);
            Console.WriteLine("CodigoError: " + dalroFen.CodigoError);
            Console.WriteLine("DescripcionError: " + dalroFen.DescripcionError);
        }
    }
}
