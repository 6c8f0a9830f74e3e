// Stand-in for the outside runtime library PABCSystem, which no package registry serves: only the
// members this project calls, done with the .NET Framework.
using System;
using System.Threading;

namespace PABCSystem
{
    public static class PABCSystem
    {
        static readonly Random rnd = new Random();

        public static void Sleep(int ms) => Thread.Sleep(ms);

        public static double Random() { lock (rnd) return rnd.NextDouble(); }

        public static void Halt() => Environment.Exit(0);
    }
}
