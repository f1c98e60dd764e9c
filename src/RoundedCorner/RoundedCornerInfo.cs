using System;
using System.Drawing;

using Grasshopper.Kernel;

namespace RoundedCorner
{
    public class RoundedCornerInfo : GH_AssemblyInfo
    {
        public override string Name
        {
            get
            {
                return "RoundedCorner";
            }
        }
        public override Bitmap Icon
        {
            get
            {
                //Return a 24x24 pixel bitmap to represent this GHA library.
                return null;
            }
        }
        public override string Description
        {
            get
            {
                //Return a short string describing the purpose of this GHA library.
                return "";
            }
        }
        public override Guid Id
        {
            get
            {
                return new Guid("5c7eefac-a88e-476c-986d-ac0aff2498e4");
            }
        }

        public override string AuthorName
        {
            get
            {
                return "";
            }
        }
        public override string AuthorContact
        {
            get
            {
                return "";
            }
        }
    }
}
