/*
 * Loads the active model's plant instances of 18 listed class names when constructed, and then
 * serves helpers that work on those instances. GetRootInstance swaps an element's own instance for
 * the model instance that shares its GUID. CopyInstanceData builds a new instance of a named
 * schema class and fills it from two sources, each renamed through a key map: first from the
 * source's application-properties instance, then from the source itself via
 * CopyExistingInstanceData. In that map, the values "ADDITIONAL" and "NO_SUITABLE_MAP" mean "do
 * not copy". The relationship helpers only stage Added or Deleted entries in a caller's ChangeSet
 * and never persist anything themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bentley.OpenPlant.PS
{
	public unsafe partial class COGToolScanner : IDisposable
	{
		private ModelInstances m_ecModel;
		private CXmlDom** m_pMapXMLDom;

		public COGToolScanner(string pDgnFileName, Progress progress, CXmlDom** pDom)
		{
			m_pMapXMLDom = pDom;

			// These names are the item types ModelInstances is asked to gather from the active
			// model. A class missing from this list will not be available to InstanceFromGlobalId
			// later.
			List<string> itemTypesTolook = new List<string>();
			itemTypesTolook.Add("EQUIPMENT");
			itemTypesTolook.Add("NOZZLE");
			itemTypesTolook.Add("GENERIC_COMPONENT");
			itemTypesTolook.Add("PIPING_COMPONENT");
			itemTypesTolook.Add("VALVE");
			itemTypesTolook.Add("PIPING_FLANGE");
			itemTypesTolook.Add("PIPING_ELBOW");
			itemTypesTolook.Add("PIPING_BEND");
			itemTypesTolook.Add("PIPING_TEE");
			itemTypesTolook.Add("PIPE_HANGER");
			itemTypesTolook.Add("PORT_COLLECTION");
			itemTypesTolook.Add("INSTRUMENT");
			itemTypesTolook.Add("PIPELINE");
			itemTypesTolook.Add("SEGMENT");
			itemTypesTolook.Add("PLANT_AREA");
			itemTypesTolook.Add("DOCUMENT");
			itemTypesTolook.Add("FLUID_PORT");
			itemTypesTolook.Add("PIPING_REDUCER");

			m_ecModel = new ModelInstances(Module1.mdlModelRef_getActive(), itemTypesTolook, 1);
			// Population happens inside the constructor, so the model instances are ready before
			// GetRootInstance is first called.
			m_ecModel.Populate(pDgnFileName, progress);
		}

		private void ReleaseManagedResources()
		{
		}

		public int ScanWorkDgnDeep(Bentley.Ustn.DgnModelRef* p, Progress s)
        {
			// Hands the model reference and progress object to ScanWorkDgnDeepGraphics and returns
			// its status unchanged.
			return ScanWorkDgnDeepGraphics(p, s);
        }

		public Bentley.ECObjects.Instance.IECInstance GetRootInstance(msElementDescr* p, string s)
		{
			// A null instance from the element descriptor is returned as is. An instance without a
			// GUID property is also returned unchanged.
			Bentley.ECObjects.Instance.IECInstance baseInstance = GetInstanceFromElementDescr(p, s);
			if (null != baseInstance)
			{
				if (null != baseInstance.FindPropertyValue("GUID", false, false, false))
				{
					// When a GUID is present, the result is whatever the populated model returns
					// for that GUID string, and it replaces the element's own instance.
					baseInstance = m_ecModel.InstanceFromGlobalId(baseInstance["GUID"].StringValue);
				}
			}
			return baseInstance;
		}

		public Bentley.ECObjects.Instance.IECInstance CopyInstanceData(Bentley.ECObjects.Schema.IECSchema pOPSchema, Bentley.ECObjects.Instance.IECInstance pNavigatorInstance, string className, Dictionary<string, string> xmp_kvp)
		{
			Bentley.ECObjects.Instance.IECInstance ret, appP;
			string mappedName = null;
			// Returns null when the schema, the source instance or the map is null. It also
			// returns null when className is not found in the schema, because ret then stays null.
			if (null != pOPSchema && null != pNavigatorInstance && null != xmp_kvp)
			{
				ret = null;
				var pOPClass = pOPSchema.GetClass(className);
				if (null != pOPClass)
				{
					ret = pOPClass.CreateInstance();
					// For PIPING_COMPONENT and its subclasses, EC_CLASS_NAME is stamped with the
					// requested class name, but only if that property exists.
					if (ret.ClassDefinition.Is(ret.ClassDefinition.Schema.GetClass("PIPING_COMPONENT")))
					{
						if (null != ret.FindPropertyValue("EC_CLASS_NAME", false, false, false))
						{
							ret.SetAsString("EC_CLASS_NAME", className);
						}
					}

					// Application properties are looked up under three relationship names in this
					// order, and the first name that yields a target wins.
					appP = GetRelationshipInstanceFromName(pNavigatorInstance, "COMPONENT_HAS_APPLICATION_PROPERTIES");
					if (null == appP)
					{
						appP = GetRelationshipInstanceFromName(pNavigatorInstance, "SEGMENT_HAS_APPLICATION_PROPERTIES");
						if (null == appP)
						{
							appP = GetRelationshipInstanceFromName(pNavigatorInstance, "FLUID_PORT_HAS_APPLICATION_PROPERTIES");
						}
					}

					if (null != appP)
					{
						foreach (Bentley.ECObjects.Instance.IECPropertyValue val in appP)
						{
							string key;
							string navVal;
							string type;
							key = val.Property.Name;
							navVal = appP[key].StringValue;
							mappedName = null;
							// Only keys that the map renames are copied. Unmapped keys and the two
							// sentinel values are skipped.
							xmp_kvp.TryGetValue(key, out mappedName);

							if (null != mappedName)
							{
								if ("ADDITIONAL" != mappedName)
								{
									if ("NO_SUITABLE_MAP" != mappedName)
									{
										//Simple : good to copy over.
										try
										{
											// The target property is the mapped name in upper
											// case: the map entry "Size" → "nominal_size" writes
											// NOMINAL_SIZE. Values are converted by the target's
											// type, and types other than string, double and int
											// are left unset.
											type = ret[mappedName.ToUpper()].Type.Name;
											if ("string" == type)
											{
												ret[mappedName.ToUpper()].StringValue = navVal;
											}
											else if ("double" == type)
											{
												ret[mappedName.ToUpper()].DoubleValue = Convert.ToDouble(navVal);
											}
											else if ("int" == type)
											{
												ret[mappedName.ToUpper()].IntValue = Convert.ToInt32(navVal);
											}
										}
										catch (System.Exception ex)
										{
											COGToolLogger.Error("No Suitable mapping found. Details : ", ex.Message);
										}

									}
								}
							}
						}
					}

					// This runs after the application properties are copied, so a source property
					// with the same name as a target property overwrites any value written above.
					CopyExistingInstanceData(pNavigatorInstance, ret, xmp_kvp, appP);

				}
				return ret;
			}
			return null;
		}

		public int CopyExistingInstanceData(Bentley.ECObjects.Instance.IECInstance pNavigatorInstance, Bentley.ECObjects.Instance.IECInstance pOPInstance, Dictionary<string, string> xmp_kvp, Bentley.ECObjects.Instance.IECInstance pXMPProps)
		{
			string navKVKey;
			string opKVKey = null;

			//Step1 : Copy over applicable & existing properties from navigator.
			if (null != pNavigatorInstance && null != pOPInstance)
			{
				string prpType;
				foreach (Bentley.ECObjects.Instance.IECPropertyValue val in pNavigatorInstance)
				{
					navKVKey = val.Property.Name;
					// A property whose name also exists on the target class is copied directly,
					// using the source's type. Types other than string, double and int are
					// skipped.
					if (null != pOPInstance.ClassDefinition[navKVKey])
					{
						prpType = pNavigatorInstance[navKVKey].Type.Name;
						if ("string" == prpType)
						{
							pOPInstance[navKVKey].StringValue = pNavigatorInstance[navKVKey].StringValue;
						}
						else if ("double" == prpType)
						{
							pOPInstance[navKVKey].DoubleValue = pNavigatorInstance[navKVKey].DoubleValue;
						}
						else if ("int" == prpType)
						{
							pOPInstance[navKVKey].IntValue = pNavigatorInstance[navKVKey].IntValue;
						}
					}
					else
					{
						opKVKey = null;
						Bentley.ECObjects.Schema.IECProperty navProp = null;
						Bentley.ECObjects.Schema.IECProperty opProp = null;

						//Check if a Special Property.
						xmp_kvp.TryGetValue(navKVKey, out opKVKey);

						if (navKVKey != null)
						{
							string prpClass = pNavigatorInstance.ClassDefinition.Name;
							navProp = pNavigatorInstance.ClassDefinition.Schema.GetClass(prpClass)[navKVKey];
						}
						if (null != opKVKey)
						{
							string prpClass = pOPInstance.ClassDefinition.Name;
							opProp = pOPInstance.ClassDefinition.Schema.GetClass(prpClass)[opKVKey];
						}
						
						// A property with no same-named target is copied as a string, but only
						// when the map gives a real target name and both the source and target
						// properties exist on their classes.
						if (null != opKVKey && "ADDITIONAL" != opKVKey && "NO_SUITABLE_MAP" != opKVKey && null != navProp && null != opProp)
						{
							//Special handling needed for all such cases.
							//PIECE of XMP that is ACTIVELY used EVEN with duplicate property name.
							pOPInstance[opKVKey].StringValue = pNavigatorInstance[navKVKey].StringValue;
						}
					}
				}
			}
			// Returns 0 in every case, including when either instance is null and nothing is
			// copied.
			return 0;
		}

		/******add relationship******/
		public int CreateAndAddRelationshipInstance(string pClassName, Bentley.ECObjects.Schema.IECSchema pOPSchema, Bentley.ECObjects.Instance.IECInstance pSource, Bentley.ECObjects.Instance.IECInstance pTarget, Bentley.EC.Persistence.ChangeSet pChangeSet)
		{
			Bentley.ECObjects.Instance.IECRelationshipInstance pRelation;
			int status = 0;

			// If any argument is null, the method returns 0 and nothing is added to the change
			// set.
			if ( (null == pClassName)  ||  (null == pOPSchema)  ||  (null == pSource)  ||  (null == pTarget)  ||  (null == pChangeSet))
			{
				return 0;
			}

			try
			{
				// The named class must be a relationship class. Otherwise the cast yields null and
				// nothing is staged.
				var relClass = pOPSchema.GetClass(pClassName) as Bentley.ECObjects.Schema.IECRelationshipClass;
				pRelation = null;
				if (null != relClass)
				{
					pRelation = relClass.CreateInstance() as Bentley.ECObjects.Instance.IECRelationshipInstance;
					if (null != pRelation)
					{
						pRelation.Source = pSource;
						pRelation.Target = pTarget;

						// The relationship is only recorded in the change set as Added, with
						// pSource and pTarget as its ends.
						pChangeSet.Add(pRelation, Bentley.EC.Persistence.ChangeSetElementState.Added);
						status = 0;
					}
				}
			}
			catch (System.Exception ex)
			{
				// Failures are logged with the class name, and the method still returns 0, so the
				// result is the same whether or not a relationship was staged.
				COGToolLogger.Error("Cannot add relationship Instance " + pClassName + " Reason: ", ex.Message);
				status = 0;
			}

			return status;
		}

		public Bentley.ECObjects.Instance.IECInstance GetRelationshipInstanceFromName(Bentley.ECObjects.Instance.IECInstance pNavigatorInstance, string pClassName)
		{
			Bentley.ECObjects.Instance.IECInstance pBaseInstance = null;

			if (null != pNavigatorInstance && null != pClassName)
			{
				foreach (Bentley.ECObjects.Instance.IECRelationshipInstance val in pNavigatorInstance.GetRelationshipInstances())
				{
					// The class name must match exactly (case-sensitive), and the target of the
					// first matching relationship is returned. With no match, or with a null
					// argument, the result is null.
					if (val.ClassDefinition.Name.Equals(pClassName))
					{
						pBaseInstance = val.Target; //getting the target i.e. application instance
						break;
					}
				}
				return pBaseInstance;
			}
			return pBaseInstance;
		}

		public int DeleteNonOPRelations(Bentley.ECObjects.Instance.IECRelationshipInstanceCollection rels, Bentley.EC.Persistence.ChangeSet changeSet)
		{
			foreach (Bentley.ECObjects.Instance.IECRelationshipInstance val in rels)
			{
				// Every relationship whose schema full name is not exactly "OpenPlant_3D.01.02" is
				// marked Deleted. A relationship from "OpenPlant_3D.01.03", for example, would be
				// marked Deleted too.
				if (false == val.ClassDefinition.Schema.FullName.Equals("OpenPlant_3D.01.02"))
				{
					changeSet.Add(val, Bentley.EC.Persistence.ChangeSetElementState.Deleted);
				}
			}
			return 0;
		}

		#region IDisposable Members

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Dispose managed resources.
				this.ReleaseManagedResources();
			}
		}

		// Implement IDisposable.
		// Do not make this method virtual.
		// A derived class should not be able to override this method.
		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}
		#endregion
	}
}
