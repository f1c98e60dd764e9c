/*
 * Runs the component without a host. It creates the plug-in info and the component, prints their
 * descriptive properties and parameter names, puts one value from the command line on each of the
 * five inputs, solves once and prints every output's items. Argument i lands on the component's
 * i-th input, so the argument order must follow its input list. ReadObj builds the input mesh from
 * an OBJ file, and Describe turns each output item into one line of text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace RoundedCorner.Example
{
    /// <summary>
    /// plays the host's part: loads the plug-in, puts a mesh read from an OBJ file and the other inputs on the component,
    /// runs a solution and prints its outputs
    /// usage: RoundedCorner.Example.exe MESH.obj OPTION RADIUS DEPTH VERBOSITY
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.WriteLine("usage: RoundedCorner.Example.exe MESH.obj OPTION RADIUS DEPTH VERBOSITY");
                return 1;
            }
            // Set before any parsing so that arguments and OBJ coordinates are read with a dot as
            // the decimal separator, and numbers print the same way, whatever the machine's
            // locale.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            RoundedCornerInfo info = new RoundedCornerInfo();
            Console.WriteLine("plug-in: {0} {1}", info.Name, info.Id);

            RoundedCornerComponent component = new RoundedCornerComponent();
            Console.WriteLine("component: {0}, {1} / {2}, exposure {3}, icon {4}x{5}", component.Name, component.Category, component.SubCategory, component.Exposure, component.Icon_24x24.Width, component.Icon_24x24.Height);
            Console.WriteLine("inputs: {0}", string.Join(", ", component.Params.Input.Select(p => p.Name)));
            Console.WriteLine("outputs: {0}", string.Join(", ", component.Params.Output.Select(p => p.Name)));

            // All five values are parsed before any input gets one, so a malformed argument throws
            // a FormatException while the component still has no input data.
            object[] inputs = { ReadObj(args[0]), int.Parse(args[1]), double.Parse(args[2]), double.Parse(args[3]), int.Parse(args[4]) };
            for (int i = 0; i < inputs.Length; i++)
                component.Params.Input[i].Data.Add(inputs[i]);
            component.ComputeData();

            foreach (GH_Param output in component.Params.Output)
            {
                Console.WriteLine("{0}: {1} items", output.Name, output.Data.Count);
                foreach (object item in output.Data)
                    Console.WriteLine("  {0}", Describe(item));
            }
            return 0;
        }

        /// <summary>
        /// the v and f lines of an OBJ file (1-based indices, triangles and quads), as Rhino imports them
        /// </summary>
        public static Mesh ReadObj(string path)
        {
            Mesh mesh = new Mesh();
            foreach (string line in File.ReadLines(path))
            {
                // Runs of spaces or tabs count as one separator, and a blank line gives no parts;
                // lines that start with any other keyword fall through both tests and add nothing.
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                    continue;
                if (parts[0] == "v")
                    mesh.Vertices.Add(double.Parse(parts[1]), double.Parse(parts[2]), double.Parse(parts[3]));
                else if (parts[0] == "f")
                {
                    // Keeps the index before any slash and makes it 0-based, so "f 4/1/1 5/2/2
                    // 6/3/3" gives 3, 4, 5. Three indices add a triangle; otherwise the first four
                    // add a quad.
                    int[] v = parts.Skip(1).Select(p => int.Parse(p.Split('/')[0]) - 1).ToArray();
                    if (v.Length == 3)
                        mesh.Faces.AddFace(v[0], v[1], v[2]);
                    else
                        mesh.Faces.AddFace(v[0], v[1], v[2], v[3]);
                }
            }
            return mesh;
        }

        private static string Describe(object item)
        {
            if (item is Line line)
                return string.Format("line {0} -> {1}", line.From, line.To);
            if (item is NurbsSurface surface)
            {
                // u and v are the last indices of the control point grid, so the four points
                // printed are its corners; a 4x3 grid gives u = 3 and v = 2.
                int u = surface.Points.GetLength(0) - 1, v = surface.Points.GetLength(1) - 1;
                return string.Format("surface {0}x{1}: {2} | {3} | {4} | {5}", u + 1, v + 1, surface.Points[0, 0], surface.Points[0, v], surface.Points[u, 0], surface.Points[u, v]);
            }
            if (item is Mesh mesh)
                return "mesh " + string.Join(" ", mesh.Vertices);
            return item.ToString();
        }
    }
}
