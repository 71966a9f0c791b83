using System;

using Autodesk.Revit.DB;

namespace RevitSyncProp
{
    public class TypeRecord
    {
        /// <summary>
        /// Comes from the file on each load, while the record itself can be reused across loads by
        /// its key.
        /// </summary>
        public int typeId;                     // Id of the PropertyType for retrieving the knowledge base

        public bool synchronize;               // True if this property should be processed by the synchronization
        public string nameDesite;              // The type name from DESITE
        public string typeDesite;              // The Desite datatype
        /// <summary>
        /// Starts equal to nameDesite and can be changed in the grid.
        /// </summary>
        public string nameRevit;               // The variable name for Revit, V64
        public ForgeTypeId typeRevit;           // The Revit ParameterType
        /// <summary>
        /// DateTime.MinValue means never synchronized or reset after a Revit name or type change.
        /// </summary>
        public DateTime lastSyncDate;          // DateTime the last synchronization has been done

        /// <summary>
        /// Built from name and datatype, not the id, so records keep matching across exports whose
        /// ids differ.
        /// </summary>
        public string getKey()
        {
            return nameDesite + "##" + typeDesite;
        }

        public bool typeRevitIsDouble()
        {
            return
                typeRevit == SpecTypeId.Number ||
                typeRevit == SpecTypeId.Length ||
                typeRevit == SpecTypeId.Area ||
                typeRevit == SpecTypeId.Volume ||
                typeRevit == SpecTypeId.Angle ||
                typeRevit == SpecTypeId.Slope ||
                typeRevit == SpecTypeId.Currency;
        }

        /// <summary>
        /// Yes/No is counted as integer, since Revit keeps it as 0 or 1.
        /// </summary>
        public bool typeRevitIsInteger()
        {
            return
                typeRevit == SpecTypeId.Int.Integer ||
                typeRevit == SpecTypeId.Boolean.YesNo;
        }

        public bool typeRevitIsString()
        {
            return
                typeRevit == SpecTypeId.String.Text ||
                typeRevit == SpecTypeId.String.Url;
        }

        public bool typeRevitIsElementId()
        {
            return typeRevit == SpecTypeId.Reference.Material;
        }

    }
}
