/*
 * Holds one access point's name, APN, username and password, and an observable list of such
 * entries that raises change events when items are added or removed.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zennelia.Bll
{
    public class ApnData
    {
        public string Name { get; set; }
        public string Apn { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ApnDataDataList: System.Collections.ObjectModel.ObservableCollection<ApnData>
    {
        public ApnDataDataList(IEnumerable<ApnData> lst) : base(lst)
        {
        }
    }
}
