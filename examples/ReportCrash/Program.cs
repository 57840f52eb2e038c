/*
 * Throws an exception carrying the first argument as its message, reports it under a fixed app
 * GUID and prints the awaited result. A second argument, if present, is then sent as a log string
 * to the URL in RALSATO_API_URL.
 */
using System;
using System.Threading.Tasks;

namespace EvreTec.Examples
{
    public class Program
    {
        private static readonly Guid AppId = new Guid("6f1c2a4e-8b3d-4e5f-9a7b-0c1d2e3f4a5b");

        public static async Task Main(string[] args)
        {
            try
            {
                // With no arguments, args[0] throws IndexOutOfRangeException here, and the catch
                // reports that exception instead.
                throw new InvalidOperationException(args[0]);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Report sent: " + await Crashes.TrackErrorWithResult(ex, AppId));
            }
            if (args.Length > 1)
            {
                await Crashes.SendStringToApiAsync(Environment.GetEnvironmentVariable("RALSATO_API_URL"), args[1], AppId);
            }
        }
    }
}
