/*
 * Builds, from the configurations Innovator returns, the lists the crawlers look up: distinct type
 * names, the root configurations, one configuration per name, non-root names and non-versionable
 * names. The constructor also sets IsUnique on each loaded configuration and on each child of a
 * root, so it must run before anything reads that flag.
 */
using System.Collections.Generic;
using System.Linq;
using ArasES_Models;
using ElraBex;

namespace ArasES_Runtime
{
    /// <summary>
    /// The search configurations of Innovator: the indexed item types, root and child.
    /// </summary>
    public class SearchConfiguration
    {
        public List<string> lstItemTypes { get; }
        public List<ItemTypeConfiguration> lstRootConfiguration { get; }
        /// <summary>
        /// One configuration per indexed item type.
        /// </summary>
        public List<ItemTypeConfiguration> lstUniqueConfiguration { get; }
        public List<string> lstNonRootItemTypes { get; }
        public List<string> lstNonVersionableItemTypes { get; }

        public SearchConfiguration(ArasHelper arasHelper)
        {
            List<ItemTypeConfiguration> lstConfigurations = arasHelper.LoadConfigurations();
            lstItemTypes = lstConfigurations.Select(x => x.IndexedTypeName).Distinct().ToList();
            lstRootConfiguration = lstConfigurations.FindAll(x => x.IsRoot);

            // a type is unique when it stands in one configuration only
            foreach (var configuration in lstConfigurations.Concat(lstRootConfiguration.SelectMany(x => x.IndexedTypes)))
            {
                // Counts the root configurations that either are this type or list it as a child,
                // and the type is unique when that count is below two. Example: Part as a root and
                // as a child of root Document counts 2, so it is not unique, while a type named by
                // no root counts 0 and stays unique.
                configuration.IsUnique = lstRootConfiguration.Count(root => root.IndexedTypeName == configuration.IndexedTypeName
                    || root.IndexedTypes.Exists(x => x.IndexedTypeName == configuration.IndexedTypeName)) < 2;
            }

            lstUniqueConfiguration = lstConfigurations.GroupBy(x => x.IndexedTypeName).Select(x => x.First()).ToList();
            lstNonRootItemTypes = lstItemTypes.FindAll(x => !IsRootItemType(x));
            lstNonVersionableItemTypes = arasHelper.GetNonVersionableItemTypes(lstItemTypes);
        }

        public bool IsRootItemType(string sItemType)
        {
            return lstRootConfiguration.Exists(x => x.IndexedTypeName == sItemType);
        }
    }
}
