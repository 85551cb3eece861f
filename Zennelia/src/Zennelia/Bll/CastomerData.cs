/*
 * Pairs a numeric id with a name, and wraps such pairs in an observable collection that raises
 * change events as items come and go.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zennelia.Bll
{
    public class LoadCastomerData
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class LoadCastomerDataList: System.Collections.ObjectModel.ObservableCollection<LoadCastomerData>
    {
        public LoadCastomerDataList(IEnumerable<LoadCastomerData> lst) : base(lst)
        {
        }
    }
}
