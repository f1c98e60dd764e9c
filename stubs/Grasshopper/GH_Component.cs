// Stand-in for Grasshopper's GH_Component (the Grasshopper host): a component registers its parameters
// when it is made, and ComputeData hands the inputs' data to SolveInstance and keeps what it sets on the outputs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Grasshopper.Kernel
{
    public enum GH_Exposure { primary, secondary }

    public enum GH_ParamAccess { item, list }

    public class GH_Param
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public GH_ParamAccess Access { get; set; }
        /// <summary>
        /// the parameter's data: an input's items as the host puts them, an output's as the last solution set them
        /// </summary>
        public List<object> Data { get; } = new List<object>();
    }

    public class GH_ComponentParamServer
    {
        public List<GH_Param> Input { get; } = new List<GH_Param>();
        public List<GH_Param> Output { get; } = new List<GH_Param>();
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool SetDataList(int index, IEnumerable data);
    }

    public abstract class GH_Component
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
            RegisterInputParams(new GH_InputParamManager(Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(Params.Output));
        }

        public string Name { get; }
        public string NickName { get; }
        public string Description { get; }
        public string Category { get; }
        public string SubCategory { get; }
        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();

        public virtual GH_Exposure Exposure { get { return GH_Exposure.primary; } }
        protected virtual Bitmap Icon { get { return null; } }
        public Bitmap Icon_24x24 { get { return Icon; } }
        public abstract Guid ComponentGuid { get; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        /// <summary>
        /// runs a solution: clears the outputs and solves once with the inputs' data
        /// </summary>
        public void ComputeData()
        {
            foreach (GH_Param output in Params.Output)
                output.Data.Clear();
            // SolveInstance is called once with each input's first item, so extra items put on an
            // input are never read here; Grasshopper instead calls it once per combination of
            // input items.
            SolveInstance(new DataAccess(this));
        }

        private class DataAccess : IGH_DataAccess
        {
            private readonly GH_Component component;

            public DataAccess(GH_Component owner) { component = owner; }

            public bool GetData<T>(int index, ref T destination)
            {
                List<object> data = component.Params.Input[index].Data;
                if (data.Count == 0)
                    return false;
                // This stub casts the first item straight to T, so an item of another type throws
                // InvalidCastException, where Grasshopper converts compatible types such as a
                // number to an integer.
                destination = (T)data[0];
                return true;
            }

            public bool SetDataList(int index, IEnumerable data)
            {
                component.Params.Output[index].Data.AddRange(data.Cast<object>());
                return true;
            }
        }

        public abstract class GH_ParamManager
        {
            private readonly List<GH_Param> parameters;

            internal GH_ParamManager(List<GH_Param> list) { parameters = list; }

            protected int Add(string name, string nickname, string description, GH_ParamAccess access)
            {
                parameters.Add(new GH_Param { Name = name, NickName = nickname, Description = description, Access = access });
                return parameters.Count - 1;
            }

            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) { return Add(name, nickname, description, access); }
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(List<GH_Param> list) : base(list) { }

            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) { return Add(name, nickname, description, access); }
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) { return Add(name, nickname, description, access); }
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(List<GH_Param> list) : base(list) { }

            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) { return Add(name, nickname, description, access); }
            public int AddSurfaceParameter(string name, string nickname, string description, GH_ParamAccess access) { return Add(name, nickname, description, access); }
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) { return Add(name, nickname, description, access); }
        }
    }
}
