/*
 * Entry point that only prints a startup line.
 */
using System;

namespace EvreTec
{
    public class Program
    {
        public static void Main()
        {
            Console.WriteLine("EvreTec application started.");
        }
    }
}
