/*
 * Converts library result objects into PSObjects whose note properties PowerShell can display and
 * filter. An AD object becomes its original object plus one property per attribute. An ADCS
 * database row becomes one property per column, with values typed by column type and extension
 * OIDs given friendly names where known.
 */
using System;
using System.Linq;
using System.Management.Automation;
using pelvilia.cylarex.pkilib.ad;
using pelvilia.cylarex.pkilib.adcs;
using pelvilia.cylarex.pkilib.common;
using pelvilia.cylarex.pkilib.cert;

namespace pelvilia.cylarex.pkiclient.ps
{
    public static class Extensions
    {

        /// <summary>
        /// Attributes are added in name order, skipping the security descriptor and the object
        /// reference, and the schema name is used when one is known. The security descriptor is
        /// added back as the parsed Access list only when the object has that attribute and the
        /// list is non-empty.
        /// </summary>
        public static PSObject ToPsObject(this AdObject ad)
        {
            PSObject psObject = new PSObject();
            psObject.Properties.Add(new PSNoteProperty("AdObject", ad));
            foreach (string attributeName in ad.Keys.OrderBy(k => k))
            {
                if (attributeName == AdSchema.nTSecurityDescriptor.NameLc)
                    continue;
                if (attributeName == AdSchema.objectReferenceProperty.NameLc)
                    continue;
                AdAttribute attr = ad[attributeName];
                object val = attr.Value;
                // The string value is used first, then the binary value, and either is replaced by
                // non-empty multi-values, with text values taking precedence over binary ones.
                if (val == null && attr.BinaryValue != null) val = attr.BinaryValue;
                if (attr.IsMultivalue && attr.Values.Count() != 0)
                    val = attr.Values;
                else if (attr.IsMultivalue && attr.BinaryValues.Count != 0)
                    val = attr.BinaryValues;
                string attrName = attributeName;
                if (attr.SchemaName != null)
                    attrName = attr.SchemaName.Name ?? attrName;

                PSPropertyInfo psProp = new PSNoteProperty(attrName, val);
                psObject.Properties.Add(psProp);
            }
            if (ad.Access != null && ad.Access.Count() > 0 && ad.ContainsKey(AdSchema.nTSecurityDescriptor.NameLc))
                psObject.Properties.Add(new PSNoteProperty(AdSchema.nTSecurityDescriptor.Name, ad.Access));

            return psObject;
        }

        static string[] SkipColumns = new string[] { "RequestID", "Request.RequestID", "Request.Disposition" };
		
		public static PSObject ToPsObject(this AdcsDbRow row)
		{
			PSObject psRes = new PSObject();

			PSPropertyInfo psProp = new PSNoteProperty("InnerObject", row);
			psRes.Properties.Add(psProp);

			foreach (AdcsDbRow.AdcsDbColumn col in row.Columns)
			{
				// Request.RequestID is skipped. Other names have dots replaced by underscores, so
				// Request.Disposition becomes Request_Disposition.
				if (col.Name == "Request.RequestID")
					continue;
                if (col.Name == "Request.RevokedReason")
                    Console.WriteLine("Col:" + col.Name);
                string name = col.Name.Replace('.', '_');
				psProp = null;
				switch (col.Type)
				{
					case AdcsTypes.ColumnType.Date:
						// An unparseable date becomes DateTime.MinValue rather than failing.
						if (DateTime.TryParse(col.Value, out _))
							psProp = new PSNoteProperty(name, DateTime.Parse(col.Value));
						else
							psProp = new PSNoteProperty(name, DateTime.MinValue);                        
						break;

					case AdcsTypes.ColumnType.Int:
						// A blank value gives the text <EMPTY>, a number such as 42 gives a long,
						// and anything else keeps the raw string.
						if (string.IsNullOrWhiteSpace(col.Value))
                            psProp = new PSNoteProperty(name, "<EMPTY>");
						else if (long.TryParse(col.Value, out long resLong))
                            psProp = new PSNoteProperty(name, resLong);
                        else
							psProp = new PSNoteProperty(name, col.Value);

						break;
					default:
						psProp = new PSNoteProperty(name, col.Value);
						break;
				}
                // Handle special cases, like mapping extension OIDs.
				if (name == "ExtensionName")
                {
					OidW extMapped = Oids.MapOid(col.Value);
                    if (extMapped.FriendlyName != extMapped.Name)
                        psRes.Properties.Add(new PSNoteProperty("ExtensionFriendlyName", extMapped.FriendlyName));
				}
                psRes.Properties.Add(psProp);
            }

			return psRes;
		}

    }
}
