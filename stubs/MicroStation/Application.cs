// Stand-in for the CAD host's COM application object, its command state and input queue, and the
// design file and model objects, over the design file in DesignStore.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using HostStandIn;

namespace Bentley.Interop.MicroStationDGN
{
    public struct Point3d
    {
        public double X;
        public double Y;
        public double Z;
    }

    public struct Range3d
    {
        public Point3d Low;
        public Point3d High;
    }

    public class View
    {
    }

    public enum MsdDrawingMode
    {
        msdDrawingModeNormal = 0
    }

    /// <summary>
    /// The events a primitive tool receives from the host.
    /// </summary>
    public interface IPrimitiveCommandEvents
    {
        void Start();
        void Keyin(string key);
        void Reset();
        void Dynamics(ref Point3d p, View v, MsdDrawingMode dm);
        void Cleanup();
        void Accept(Element Ed, ref Point3d p, View v);
        void LocateFailed();
        void LocateFilter(Element Ed, ref Point3d p, ref bool accepted);
        void LocateReset();
    }

    public partial class Application
    {
        private readonly CommandState m_commandState = new CommandState();
        private readonly CadInputQueue m_cadInputQueue = new CadInputQueue();

        public CommandState CommandState
        {
            get { return m_commandState; }
        }

        public CadInputQueue CadInputQueue
        {
            get { return m_cadInputQueue; }
        }

        public DesignFile ActiveDesignFile
        {
            get { return new DesignFile(); }
        }

        public ModelReference ActiveModelReference
        {
            get { return new ModelReference(DesignStore.ActiveModel); }
        }

        public void ShowCommand(string command)
        {
            // This writes to the console instead of the host's status bar. ShowPrompt does the
            // same for the prompt field.
            Console.WriteLine("Command: " + command);
        }

        public void ShowPrompt(string prompt)
        {
            Console.WriteLine("Prompt: " + prompt);
        }

        public Point3d Point3dFromXYZ(double X, double Y, double Z)
        {
            return new Point3d { X = X, Y = Y, Z = Z };
        }

        public Point3d Point3dSubtract(ref Point3d Point1, ref Point3d Point2)
        {
            return new Point3d { X = Point1.X - Point2.X, Y = Point1.Y - Point2.Y, Z = Point1.Z - Point2.Z };
        }
    }

    /// <summary>
    /// Runs one primitive tool at a time; reset and identify key-ins reach it through here.
    /// </summary>
    public class CommandState
    {
        public IPrimitiveCommandEvents Primitive { get; private set; }

        public void StartPrimitive(IPrimitiveCommandEvents primitive, bool unused)
        {
            if (Primitive != null)
            {
                Primitive.Cleanup();
            }
            Primitive = primitive;
            primitive.Start();
        }

        public void StartDefaultCommand()
        {
            if (Primitive != null)
            {
                Primitive.Cleanup();
            }
            Primitive = null;
            Console.WriteLine("Command: Default");
        }

        public void EnableAccuSnap()
        {
            // This only logs a line and does no snapping.
            Console.WriteLine("AccuSnap: on");
        }

        internal void Reset()
        {
            if (Primitive != null)
            {
                Primitive.Reset();
            }
        }

        /// <summary>
        /// Offers the element to the running tool's LocateFilter, then calls Accept or LocateFailed.
        /// </summary>
        internal void Identify(long elementId)
        {
            if (Primitive == null)
            {
                return;
            }
            XElement node = DesignStore.FindElement(elementId);
            bool accepted = false;
            Point3d point = new Point3d();
            Element element = node == null ? null : Element.FromNode(node);
            if (element != null)
            {
                // LocateFilter and Accept get an all-zero point and a new View, where the host
                // passes the located point and the view it was located in.
                Primitive.LocateFilter(element, ref point, ref accepted);
            }
            if (accepted)
            {
                Console.WriteLine("Element " + elementId + " accepted");
                Primitive.Accept(element, ref point, new View());
            }
            else
            {
                Console.WriteLine("Element " + elementId + " not accepted");
                Primitive.LocateFailed();
            }
        }
    }

    public class CadInputQueue
    {
        /// <summary>
        /// Runs the key-in as if the user typed it.
        /// </summary>
        public void SendCommand(string CommandString, bool unused)
        {
            // This runs the key-in at once and ignores the second argument, whereas the host puts
            // the key-in on its input queue.
            AddInHost.Keyin(CommandString);
        }
    }

    public partial class DesignFile
    {
        /// <summary>
        /// The folder that holds the design file.
        /// </summary>
        public string Path
        {
            get { return System.IO.Path.GetDirectoryName(DesignStore.FileName); }
        }

        public ModelReferences Models
        {
            get { return new ModelReferences(); }
        }
    }

    public class ModelReferences : IEnumerable
    {
        public ModelReference this[string name]
        {
            get
            {
                XElement model = DesignStore.FindModel(name);
                if (model == null)
                {
                    throw new ArgumentException("No model named " + name);
                }
                return new ModelReference(model);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return DesignStore.Models.Select(m => new ModelReference(m)).ToList().GetEnumerator();
        }
    }

    public partial class ModelReference
    {
        internal readonly XElement Node;

        internal ModelReference(XElement node)
        {
            Node = node;
        }

        public string Name
        {
            get { return (string)Node.Attribute("name"); }
        }

        /// <summary>
        /// Makes this model active and tells every add-in.
        /// </summary>
        public void Activate()
        {
            DesignStore.ActiveModel = Node;
            AddInHost.RaiseModelActivated();
        }

        /// <summary>
        /// The model's own elements, not the sub-elements of complex ones.
        /// </summary>
        internal IEnumerable<Element> TopElements
        {
            get { return Node.Elements("Element").Select(Element.FromNode); }
        }

        public bool AnyElementsSelected
        {
            get { return TopElements.Any(e => e.IsSelected); }
        }

        public ElementEnumerator GetSelectedElements()
        {
            return new ElementEnumerator(TopElements.Where(e => e.IsSelected));
        }
    }

    public class ElementEnumerator
    {
        private List<Element> m_elements;
        private int m_index = -1;

        internal ElementEnumerator(IEnumerable<Element> elements)
        {
            m_elements = elements.ToList();
        }

        public Element Current
        {
            get { return m_elements[m_index]; }
        }

        public bool MoveNext()
        {
            m_index++;
            return m_index < m_elements.Count;
        }

        public Element[] BuildArrayFromContents()
        {
            return m_elements.ToArray();
        }
    }
}
