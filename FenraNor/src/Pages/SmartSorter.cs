using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;
using FenraNorLib;

namespace FenraNor.Pages
{
    public class SmartSorter : IComparer
    {
        public ListSortDirection Direction { get; private set; }

        protected readonly SortType _type;

        public SmartSorter(ListSortDirection direction, SortType type)
        {
            Direction = direction;
            _type = type;
        }

        #region IComparer Members

        /// <summary>
        /// Both items must be MidaBexDevice. The key comes from _type. The local device, whose
        /// Serial equals DataManager.Instance.Serial, overrides the direction so it sorts first in
        /// both orders.
        /// </summary>
        public virtual int Compare(object x, object y)
        {
            var device1 = x as MidaBexDevice;
            var device2 = y as MidaBexDevice;

            var key1 = "";
            var key2 = "";

            switch (_type)
            {
                case SortType.NAME:
                    key1 = device1.Name;
                    key2 = device2.Name;
                    break;
                case SortType.ID:
                    key1 = device1.Serial;
                    key2 = device2.Serial;
                    break;
                case SortType.TYPE:
                    key1 = device1.Type;
                    key2 = device2.Type;
                    break;
            }

            // string.CompareTo compares by the current culture, not ordinally.
            var r = key1.CompareTo(key2);
            if (Direction == ListSortDirection.Descending)
            {
                // Descending is applied before the local-device override, so the override still
                // puts the local device on top.
                r *= -1;
            }

            // The local device is always at the top, and equal to itself.
            if (device1.Serial == DataManager.Instance.Serial)
            {
                r = device2.Serial == device1.Serial ? 0 : -1;
            }
            else if (device2.Serial == DataManager.Instance.Serial)
            {
                r = 1;
            }

            return r;
        }

        #endregion

        /// <summary>
        /// Sorts the given ListBox by device name in the Ascending order
        /// </summary>
        public static void SortDeviceListByName(ListBox listBox)
        {
            if (listBox.ItemsSource == null)
            {
                return;
            }
            
            // The cast needs the default view to be a ListCollectionView, which WPF creates for
            // IList sources. Setting CustomSort re-sorts the view at once.
            var lcv = (ListCollectionView)CollectionViewSource.GetDefaultView(listBox.ItemsSource);
            lcv.CustomSort = new SmartSorter(ListSortDirection.Ascending, SortType.NAME);
        }
    }
}
