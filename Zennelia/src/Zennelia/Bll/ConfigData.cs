/*
 * Describes configured objects (name, BSS number, address, id) and the root type that holds their
 * list. GetRegions turns that list into region choices taken from the part of each BssNumber
 * before its first hyphen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Zennelia.Bll
{
    [Serializable]
    public class ConfigData
    {
        public string Name { get; set; }
        public string BssNumber { get; set; }
        public string Address { get; set; }
        public int Id { get; set; }

    }
    [Serializable]
    public class ConfigDataList : System.Collections.ObjectModel.ObservableCollection<ConfigData>
    {
        public ConfigDataList(IEnumerable<ConfigData> lst): base(lst)
        {
        }

        public ConfigDataList()
        {
        }
    }
    [Serializable]
    public class ObjectConfigData
    {
        public ObjectConfigData()
        {
            // The parameterless constructor gives Objects an empty list, so a fresh instance never
            // has a null list.
            Objects= new ConfigDataList();
        }
        public ObjectConfigData(IEnumerable<ConfigData> lst)
        {
            Objects = new ConfigDataList(lst);
        }
        public ConfigDataList Objects { get; set; }

        public List<SimpleTextData> GetRegions()
        {
            var data = new List<SimpleTextData>()
            {
                new SimpleTextData
                {
                    // The "Не выбрано" entry always comes first, ahead of the sorted regions.
                    Text = "Не выбрано",
                    Value = "1234567890"
                }
            };
            // Every BssNumber must be non-null here. For example, "12-3", "07-1", "12-9" and "Не
            // выбрано" give "12", "07", "12" and "". Dropping the empty one, removing duplicates
            // and sorting leaves "07" and "12".
            var ss = Objects.Select(s => s.BssNumber.IndexOf("-", StringComparison.Ordinal) >= 0
                    ? s.BssNumber.Substring(0, s.BssNumber.IndexOf("-", StringComparison.Ordinal))
                    : "")
                .Where(w => !string.IsNullOrEmpty(w))
                .Distinct().OrderBy(o => o).ToList();
            data.AddRange(ss.Select(s=> new SimpleTextData()
            {
                Text =s,
                Value =s
            }));
            return data;
        }
    }
}
