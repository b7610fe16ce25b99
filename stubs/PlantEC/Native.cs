// Stand-in for the host's native API that the COG add-in reaches through Module1, its native types
// (model references, caches, element descriptors, dialogs, XML documents), its config variables and
// its managed element wrapper. Each model gets one small native block that maps back to the model.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Bentley.DGNECPlugin;
using Bentley.ECSystem;
using Bentley.Ustn;
using HostStandIn;

namespace Bentley.Ustn
{
    /// <summary>A model of the open design file.</summary>
    public struct DgnModelRef
    {
        internal int Index;
    }

    /// <summary>The element cache of a model.</summary>
    public struct DgnCache
    {
        internal int Index;
    }
}

namespace Bentley.Geometry
{
    public struct DPoint3d
    {
        public double X;
        public double Y;
        public double Z;
    }
}

namespace Bentley.Internal.MicroStation.Interop
{
    /// <summary>Config variables come from the environment.</summary>
    public static class MdlConfigVar
    {
        public static string GetExpandedConfigVar(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return value == null ? null : Environment.ExpandEnvironmentVariables(value);
        }
    }
}

namespace Bentley.Internal.MicroStation.Elements
{
    /// <summary>The managed element of an element descriptor: the stored element with its id.</summary>
    public class Element
    {
        internal readonly XElement Node;

        public unsafe Element(msElementDescr* descr)
        {
            Node = DesignStore.FindElement(descr->elementId);
        }
    }
}

/// <summary>An element of a model: its id, the next element and the first sub-element of a complex one.</summary>
public unsafe struct msElementDescr
{
    public msElementDescr* next;
    public msElementDescr* firstChild;
    public long elementId;
}

/// <summary>A dialog of the host (the completion bar).</summary>
public struct guidialog
{
    internal int Id;
}

/// <summary>A native XML document.</summary>
public struct CXmlDom
{
    internal int Id;
}

/// <summary>
/// The host's native functions that the add-in calls.
/// </summary>
public static unsafe class Module1
{
    private static readonly Dictionary<XElement, IntPtr> s_blocks = new Dictionary<XElement, IntPtr>();
    private static readonly Dictionary<IntPtr, XElement> s_nodes = new Dictionary<IntPtr, XElement>();
    private static readonly Dictionary<XElement, IntPtr> s_caches = new Dictionary<XElement, IntPtr>();
    private static readonly Stopwatch s_clock = Stopwatch.StartNew();

    // One native block per node (model, cache or element), mapped back by NodeOf.
    private static IntPtr Block(XElement node, Dictionary<XElement, IntPtr> blocks, int size)
    {
        IntPtr block;
        if (!blocks.TryGetValue(node, out block))
        {
            block = Marshal.AllocHGlobal(size);
            for (int i = 0; i < size; i++)
            {
                Marshal.WriteByte(block, i, 0);
            }
            blocks[node] = block;
            s_nodes[block] = node;
        }
        return block;
    }

    /// <summary>The model (or, for a cache, the model it caches) that a native block stands for.</summary>
    internal static XElement NodeOf(IntPtr block)
    {
        XElement node;
        if (block == IntPtr.Zero || !s_nodes.TryGetValue(block, out node))
        {
            throw new ArgumentException("Not a model of the open design file");
        }
        return node;
    }

    public static DgnModelRef* mdlModelRef_getActive()
    {
        return (DgnModelRef*)Block(DesignStore.ActiveModel, s_blocks, sizeof(DgnModelRef));
    }

    public static DgnCache* mdlModelRef_getCache(DgnModelRef* modelRef)
    {
        return (DgnCache*)Block(NodeOf((IntPtr)modelRef), s_caches, sizeof(DgnCache));
    }

    /// <summary>
    /// The connection parameters the host holds for the open design file: read-only, schemas from
    /// the registered locaters.
    /// </summary>
    public static IExtendedParameters tp()
    {
        IExtendedParameters parameters = ExtendedParameters.Create();
        DgnECConnectionOptions.SetOptions(parameters, new DgnECConnectionOptions());
        return parameters;
    }

    /// <summary>Milliseconds since the host started.</summary>
    public static double pe()
    {
        return s_clock.Elapsed.TotalMilliseconds;
    }

    public static void mdlDialog_updateCompletionBar(guidialog* dialog, sbyte* message, int percent)
    {
        Console.WriteLine("Progress: " + (message == null ? "" : new string(message) + " ") + percent + "%");
    }

    /// <summary>
    /// The first of the model's elements; each links to the next one and to its sub-elements.
    /// </summary>
    public static msElementDescr* mdlModelRef_getElementDescrs(DgnModelRef* modelRef)
    {
        return Chain(NodeOf((IntPtr)modelRef).Elements("Element"));
    }

    /// <summary>The element with that id in the model, sub-elements included; null if none.</summary>
    public static msElementDescr* mdlElmdscr_getByElementId(DgnModelRef* modelRef, long elementId)
    {
        XElement node = NodeOf((IntPtr)modelRef).Descendants("Element").FirstOrDefault(e => (long?)e.Attribute("id") == elementId);
        return node == null ? null : Descr(node);
    }

    private static msElementDescr* Chain(IEnumerable<XElement> nodes)
    {
        msElementDescr* first = null;
        msElementDescr* last = null;
        foreach (XElement node in nodes)
        {
            msElementDescr* descr = Descr(node);
            if (last == null)
            {
                first = descr;
            }
            else
            {
                last->next = descr;
            }
            last = descr;
        }
        return first;
    }

    private static msElementDescr* Descr(XElement node)
    {
        msElementDescr* descr = (msElementDescr*)Block(node, s_blocks, sizeof(msElementDescr));
        descr->elementId = (long)node.Attribute("id");
        descr->next = null;
        descr->firstChild = Chain(node.Elements("Element"));
        return descr;
    }
}
