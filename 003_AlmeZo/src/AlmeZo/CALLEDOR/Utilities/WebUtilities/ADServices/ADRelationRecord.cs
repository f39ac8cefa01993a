/*
 * Plain holder for one AD object: its GUID, parent GUID, name and numeric type, all public mutable
 * fields.
 */
using System;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
    public class ADRelationRecord
    {
        public ADRelationRecord()
        {
        }

        public Guid m_GUID;
        public Guid m_parentGUID;
        public string m_name;
        public ushort m_type;
    }
}
