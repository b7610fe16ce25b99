using System;
using System.Collections.Generic;

using Bentley.EC.Persistence.Query;
using Bentley.ECObjects.Schema;
using Bentley.ECObjects.Instance;
using Bentley.ECSystem.Repository;
using Bentley.Ustn;

namespace Bentley.OpenPlant.PS
{
    /// <summary>
    /// How many targets a reference keeps: ONE the first allowed one, MANY all that are not excluded.
    /// </summary>
    public enum CARDNALITY
    {
        ONE,
        MANY
    }

    public partial class ModelInstances
    {
        /// <summary>
        /// Like GetECQuery, for the EQUIPMENT class of the active model's Bentley_Plant 6.0 schema;
        /// null when the model holds no such schema.
        /// </summary>
        public unsafe ECQuery GetECQueryForEquipment(RepositoryConnection connection)
        {
            ECQuery query = new ECQuery();
            DgnModelRef* modelRef = Module1.mdlModelRef_getActive();
            DgnCache* cache = Module1.mdlModelRef_getCache(modelRef);
            m_schema = Bentley.ECXAttributes.ECXAttributes.LocateSchema(new IntPtr(cache), true, "Bentley_Plant", 6, 0, SchemaMatchType.Latest);
            if (null == m_schema)
                return null;

            query.AddSearchClass(m_schema.GetClass("EQUIPMENT"), true);
            query.SelectClause.SelectAllProperties = true;

            if (m_neighborCount > 0)
                QueryHelper.SelectAllRelatedInstances(query, connection, true, (int)m_neighborCount);

            return query;
        }

        /// <summary>
        /// The indexed instances of typeName (or of a class derived from it), in query order.
        /// </summary>
        public List<IECInstance> GetInstances(string typeName)
        {
            List<IECInstance> list = new List<IECInstance>();
            foreach (IECInstance ecInstance in m_idMap.Values)
            {
                if (ecInstance.ClassDefinition.Is(ecInstance.ClassDefinition.Schema.GetClass(typeName)))
                    list.Add(ecInstance);
            }
            return list;
        }
    }
}
