// Stand-in for the CAD host's element scan of a model (by range) and its copy of an element into
// a model.
using System.Xml.Linq;
using HostStandIn;

namespace Bentley.Interop.MicroStationDGN
{
    public class ElementScanCriteria
    {
        private Range3d? m_range;

        /// <summary>
        /// Keeps only elements whose range lies inside this range in X and Y (bounds included; Z is
        /// not compared). Elements without points are then left out.
        /// </summary>
        public void IncludeOnlyWithinRange(ref Range3d Range)
        {
            m_range = Range;
        }

        internal bool Accepts(Element element)
        {
            if (m_range == null)
            {
                return true;
            }
            Range3d? r = element.Range;
            Range3d s = m_range.Value;
            return r != null && r.Value.Low.X >= s.Low.X && r.Value.High.X <= s.High.X && r.Value.Low.Y >= s.Low.Y && r.Value.High.Y <= s.High.Y;
        }
    }

    public partial class ModelReference
    {
        /// <summary>
        /// The model's own elements that the criteria accept (sub-elements are not visited apart).
        /// </summary>
        public ElementEnumerator Scan(ElementScanCriteria Criteria)
        {
            return new ElementEnumerator(System.Linq.Enumerable.Where(TopElements, Criteria.Accepts));
        }

        /// <summary>
        /// Adds a copy of the element (sub-elements included, each with a new id, not selected) to
        /// this model and returns a working copy of it.
        /// </summary>
        public Element CopyElement(Element Element, object CopyContext)
        {
            XElement copy = new XElement(Element.Node);
            long id = DesignStore.NextElementId();
            foreach (XElement node in copy.DescendantsAndSelf("Element"))
            {
                node.SetAttributeValue("id", id++);
                node.SetAttributeValue("selected", null);
            }
            Node.Add(copy);
            return Element.FromNode(copy);
        }
    }
}
