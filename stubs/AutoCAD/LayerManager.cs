// Stand-in for AutoCAD: the layer filter tree of a drawing.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.LayerManager
{
    public sealed class LayerFilterTree
    {
        internal LayerFilterTree(LayerFilter root)
        {
            Root = root;
        }

        public LayerFilter Root { get; }

        internal LayerFilterTree Clone()
        {
            return new LayerFilterTree(Root.Clone());
        }
    }

    public class LayerFilter
    {
        public string Name { get; set; }

        public string FilterExpression { get; set; }

        public LayerFilterCollection NestedFilters { get; } = new LayerFilterCollection();

        /// <summary>True for an ID filter (a layer group); only a drawing file makes one here.</summary>
        public bool IsIdFilter { get; internal set; }

        internal LayerFilter Clone()
        {
            LayerFilter copy = new LayerFilter();
            copy.Name = Name;
            copy.FilterExpression = FilterExpression;
            copy.IsIdFilter = IsIdFilter;
            foreach (LayerFilter nested in NestedFilters)
            {
                copy.NestedFilters.Add(nested.Clone());
            }
            return copy;
        }
    }

    /// <summary>
    /// Unlike AutoCAD's collection, this one has no Remove.
    /// </summary>
    public sealed class LayerFilterCollection : IEnumerable
    {
        private readonly List<LayerFilter> _filters = new List<LayerFilter>();

        public int Count
        {
            get { return _filters.Count; }
        }

        public void Add(LayerFilter value)
        {
            _filters.Add(value);
        }

        public IEnumerator GetEnumerator()
        {
            return _filters.GetEnumerator();
        }
    }
}
