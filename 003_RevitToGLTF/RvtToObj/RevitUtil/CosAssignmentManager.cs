using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RvtToObj.RevitUtil
{
    public class CosAssignmentManager
    {
        /// <summary>
        /// Builds category → "family name[count]" (DisplayName) → element (Element) nodes, in the
        /// order the elements come. The family name is that of the element's type, or the
        /// element's own name when it has no type. flat receives every element node.
        /// </summary>
        public List<ITreeNodeModel> GenerateElementTree(Document doc, List<Element> elements, ref List<ITreeNodeModel> flat)
        {
            flat = flat ?? new List<ITreeNodeModel>();
            var roots = new List<ITreeNodeModel>();
            foreach (var category in elements.GroupBy(e => e.Category.Name))
            {
                var categoryNode = new TreeNodeModel(category.Key, ECosTreeNodeType.FamilySymbol);
                roots.Add(categoryNode);
                foreach (var family in category.GroupBy(e => (doc.GetElement(e.GetTypeId()) as ElementType)?.FamilyName ?? e.Name))
                {
                    var familyNode = new TreeNodeModel(family.Key + "[" + family.Count() + "]", ECosTreeNodeType.DisplayName, categoryNode);
                    foreach (var element in family)
                        flat.Add(new TreeNodeModel(element.Name, ECosTreeNodeType.Element, familyNode, element.Id.IntegerValue));
                }
            }
            return roots;
        }
    }
}
