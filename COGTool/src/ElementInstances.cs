/*
 * Collects the EC instances stored as XAttributes on a MicroStation element, optionally only those
 * of a named class. GetInstances stores the type name and a fresh list, then has
 * ECXAttributes.Traverse call MyTraverseDelegate for each instance. The delegate filters the
 * instances and appends the ones it keeps to that list. GetInstance returns the first result or
 * null.
 */
using System;



using Bentley.ECObjects;
using Bentley.ECObjects.Schema;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.XML;

using Bentley.DGNECPlugin;
namespace Bentley
{
         public class ElementInstances
        {
    
            /// <summary>
            /// A new list is made on each GetInstances call, so results never carry over from one
            /// call to the next.
            /// </summary>
            private ECInstanceList m_instanceList;      //  obj to hold ECObject instances
            private Internal.MicroStation.Elements.Element m_element;
            private String  m_reqTypename;              //  Required type of object being traversed
            //------------------------------------------------------------------------------

            public ElementInstances ()
            {
                return;
            }

            //------------------------------------------------------------------------------
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            public Boolean MyTraverseDelegate (Bentley.ECObjects.Instance.IECInstance  ecXmlInstance, IntPtr xAttrH, Object userObj)
            {
                // A null type name keeps every instance. Otherwise an instance is kept only when
                // its class passes Is against the class of that name in the instance's own schema.
                if (null != m_reqTypename)
                {
                    // if a type is required.. ignore other instances.
                    if (!ecXmlInstance.ClassDefinition.Is (ecXmlInstance.ClassDefinition.Schema.GetClass (m_reqTypename)))
                    {
                        return false;
                    }
                }

                // The delegate adds to the field rather than to userObj, although GetInstances
                // passes the same list as both.
                m_instanceList.Add (ecXmlInstance);

                return false;   ///  Boolean for if the traversal should stop...
            }
            //------------------------------------------------------------------------------
            public ECInstanceList GetInstances (String reqTypeName)
            {
                m_reqTypename = reqTypeName;
                m_instanceList = new ECInstanceList();

                // With no element nothing is traversed and the list is returned empty.
                if (null != m_element)
                {
                    Bentley.ECXAttributes.ECXAttributes.Traverse (this.MyTraverseDelegate, this.m_element, this.m_instanceList);
                }

                return m_instanceList;
            }
            //------------------------------------------------------------------------------
            public Bentley.ECObjects.Instance.IECInstance GetInstance (String reqTypeName)
            {
                // The first match is returned, or null when the list is empty.
                Bentley.ECObjects.Instance.ECInstanceList list = GetInstances (reqTypeName);

                if (null != list && list.Count > 0)
                {
                    return list[0];
                }

                return null;
            }
        }

}
