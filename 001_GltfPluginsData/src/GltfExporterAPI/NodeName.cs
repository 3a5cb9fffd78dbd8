/*
 * Builds a display name from an ordered list of parts: the category first, the id second, then any
 * specifiers appended later. ToString joins the parts not hidden by the omit flags with single
 * spaces. Equals and GetHashCode use every part whatever the flags say, so hiding a part changes
 * the text but not the identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GltfPluginsData.GltfExporterAPI
{
    class NodeName
    {
        // one per instance
        public string Id
        {
            get { return nameParts[1]; }
            set { nameParts[1] = value; }
        }
        public string Category 
        {
            get { return nameParts[0]; }
            set { nameParts[0] = value; }
        }
        public bool OmitId = false;
        public bool OmitCategory = false;

        /// <summary>
        /// Index 0 holds the category and index 1 the id, as the properties read them.
        /// </summary>
        private List<string> nameParts;

        public NodeName(string category, string id)
        {
            nameParts = new List<string>();
            nameParts.Add(category);
            nameParts.Add(id);
        }

        public void AddNameSpecifier(string namePart)
        {
            nameParts.Add(namePart);
        }

        public void ResetOmits()
        {
            OmitCategory = false;
            OmitId = false;
        }

        /// <summary>
        /// Example: with the parts Walls, 12 and Link and OmitCategory set, the loop appends "12 "
        /// and "Link ", and Remove drops the trailing space to give "12 Link".
        /// </summary>
        public override string ToString()
        {
            StringBuilder name = new StringBuilder();
            for (int i = 0; i < nameParts.Count; i++)
            {
                if ((i != 0 || !OmitCategory) && (i != 1 || !OmitId))
                {
                    name.Append(nameParts[i] + " ");
                }
            }
            name.Remove(name.Length - 1, 1);
            return name.ToString();
        }

        public override bool Equals(object obj)
        {
            NodeName item = obj as NodeName;
            return item != null 
                && nameParts.SequenceEqual(item.nameParts);
        }

        /// <summary>
        /// Summing the part hashes ignores order, which still agrees with Equals, since equal lists
        /// give equal sums.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 1507131300 + nameParts.Count;
            foreach (string s in nameParts)
            {
                hashCode += s.GetHashCode();
            }
            return hashCode;
        }
    }
}
