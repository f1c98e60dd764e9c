// Stand-in for RhinoCommon's Rhino.RhinoApp (the Rhino CAD host): its command line is standard output here.
using System;

namespace Rhino
{
    public static class RhinoApp
    {
        public static void WriteLine() { Console.WriteLine(); }

        public static void WriteLine(string message) { Console.WriteLine(message); }

        public static void WriteLine(string format, params object[] args) { Console.WriteLine(format, args); }
    }
}
