using System;
using System.Collections.Generic;

namespace Bentley.OpenPlant.PS
{
	public unsafe partial class COGToolScanner
	{
		/// <summary>
		/// Walks the model's elements, complex ones deep, reporting progress, and resolves each
		/// element's root instance. Returns how many elements had one.
		/// </summary>
		public int ScanWorkDgnDeepGraphics(Bentley.Ustn.DgnModelRef* p, Progress progress)
		{
			List<IntPtr> elements = ElementDescrs(p);
			int found = 0;
			for (int i = 0; i < elements.Count; i++)
			{
				progress.ReportProgressStage((double)i / elements.Count);
				if (null != GetRootInstance((msElementDescr*)elements[i], null))
					found++;
			}
			progress.ReportProgressStage(1);
			return found;
		}

		/// <summary>
		/// The element's instance of className (or of a class derived from it), or its first
		/// instance when className is null.
		/// </summary>
		public Bentley.ECObjects.Instance.IECInstance GetInstanceFromElementDescr(msElementDescr* p, string className)
		{
			return ElementInstance(p, className);
		}

		internal static Bentley.ECObjects.Instance.IECInstance ElementInstance(msElementDescr* p, string className)
		{
			Bentley.ECObjects.Instance.IECInstance found = null;
			if (null == p)
				return null;

			Bentley.ECXAttributes.ECXAttributes.Traverse(delegate (Bentley.ECObjects.Instance.IECInstance instance, IntPtr xAttrH, object userObj)
			{
				if (null != className && !instance.ClassDefinition.Is(instance.ClassDefinition.Schema.GetClass(className)))
					return false;
				found = instance;
				return true;
			}, new Bentley.Internal.MicroStation.Elements.Element(p), null);
			return found;
		}

		/// <summary>
		/// Every element of the model, each complex one followed by its sub-elements.
		/// </summary>
		internal static List<IntPtr> ElementDescrs(Bentley.Ustn.DgnModelRef* p)
		{
			List<IntPtr> elements = new List<IntPtr>();
			AddDeep(Module1.mdlModelRef_getElementDescrs(p), elements);
			return elements;
		}

		private static void AddDeep(msElementDescr* edP, List<IntPtr> elements)
		{
			for (; null != edP; edP = edP->next)
			{
				elements.Add((IntPtr)edP);
				AddDeep(edP->firstChild, elements);
			}
		}
	}
}
