/*
 * Runs a command-line example: with two arguments it fetches the URL into the response file, and
 * with three it posts the third argument's file to the URL and saves the response, both through
 * the shared default credential manager with timeouts of 30 and 60.
 */
using System;

namespace TeltaTro.MelsaNex.micm.Example
{
    internal static class Program
    {
        private const int _requestTimeout = 30;
        private const int _readTimeout = 60;

        private static int Main(string[] args)
        {
            if (2 != args.Length && 3 != args.Length)
            {
                Console.Error.WriteLine("usage: mono example.exe URL RESPONSEFILE [POSTFILE]");
                // Exit code 2 marks a usage error, 1 a failed request and 0 success.
                return 2;
            }
            // No window of its own here: a WPF caller passes its own window's handle.
            IntPtr parentWindow = new IntPtr(1);
            try
            {
                if (3 == args.Length)
                {
                    // The post file comes before the response file here, although it is the later
                    // command-line argument.
                    CredentialManager.DefaultCredentialManager.Post(parentWindow, new Uri(args[0]), _requestTimeout, _readTimeout, args[2], args[1]);
                }
                else
                {
                    CredentialManager.DefaultCredentialManager.Get(parentWindow, new Uri(args[0]), _requestTimeout, _readTimeout, args[1]);
                }
                Console.WriteLine("Response saved to " + args[1]);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
