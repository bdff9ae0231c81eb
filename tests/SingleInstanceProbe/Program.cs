// A later start of a program for the single-instance test: it checks the application id given
// first and, as the downloader's App does, hands the other arguments joined by spaces to the
// first instance. Exit code 0: passed on; 1: this was the first instance.
using System;
using FlawlessCode;

namespace SolraVio.Tests
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var singleInstance = new SingleInstance(new Guid(args[0]));
            if (singleInstance.IsFirstInstance)
            {
                return 1;
            }

            var arguments = new string[args.Length - 1];
            Array.Copy(args, 1, arguments, 0, arguments.Length);
            singleInstance.PassArgumentsToFirstInstance(string.Join(" ", arguments));
            return 0;
        }
    }
}
