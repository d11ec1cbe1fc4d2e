/*
 * Wraps devices for a selectable WPF list and keeps that list ordered. SelectableMidaBexDevice
 * adds bindable IsSelected and IsEnabled flags around a MidaBexDevice. RefreshCollection syncs an
 * observable collection of wrappers with a fresh device list by serial: it keeps existing wrappers
 * and their flags, adds new ones, drops stale ones and toggles an empty-state text.
 * SmartSorterSelectable orders wrappers by name, serial or type, and moves the device whose serial
 * equals DataManager.Instance.Serial ahead of the one it is compared with.
 */
using FenraNor.Pages;
using FenraNorLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;

namespace FenraNor.DeviceList
{
    public class SmartSorterSelectable : SmartSorter
    {
        public SmartSorterSelectable(ListSortDirection direction, SortType type) : base(direction, type)
        {

        }

        public override int Compare(object x, object y)
        {
            SelectableMidaBexDevice deviceX = x as SelectableMidaBexDevice;
            SelectableMidaBexDevice deviceY = y as SelectableMidaBexDevice;
            string stringX = "";
            string stringY = "";
            switch (_type)
            {
                case SortType.NAME:
                    stringX = deviceX.Device.Name;
                    stringY = deviceY.Device.Name;
                    break;
                case SortType.ID:
                    stringX = deviceX.Device.Serial;
                    stringY = deviceY.Device.Serial;
                    break;
                case SortType.TYPE:
                    stringX = deviceX.Device.Type;
                    stringY = deviceY.Device.Type;
                    break;
            }

            // string.CompareTo compares using the current culture, not ordinally.
            int result = stringX.CompareTo(stringY);

            // Direction is applied before the local-device check below, so the local device is
            // placed first in both ascending and descending order.
            if (Direction == ListSortDirection.Descending)
                result *= -1;

            if (deviceX.Device.Serial == DataManager.Instance.Serial)
                result = -1;
            else if (deviceY.Device.Serial == DataManager.Instance.Serial)
                result = 1;

            return result;
        }

        public static void SortDeviceListByName(ListBox listBox)
        {
            if (listBox.ItemsSource == null)
            {
                return;
            }

            // Setting CustomSort makes the view sort with this comparer. The cast relies on WPF
            // creating a ListCollectionView as the default view for IList sources such as
            // ObservableCollection.
            var view = (ListCollectionView)CollectionViewSource.GetDefaultView(listBox.ItemsSource);
            view.CustomSort = new SmartSorterSelectable(ListSortDirection.Ascending, SortType.NAME);
        }
    }

    public class SelectableMidaBexDevice : INotifyPropertyChanged
    {
        private MidaBexDevice _device;
        public MidaBexDevice Device
        {
            get => _device;
            set
            {
                _device = value;
                OnPropertyChanged(nameof(Device));
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;

            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        private bool _isEnabled = true;
        public bool IsEnabled
        {
            get => _isEnabled;

            set
            {
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// The first pass matches by Serial. An existing wrapper gets the new device object swapped
        /// in and keeps its IsSelected and IsEnabled, while an unknown serial gets a new wrapper
        /// appended. The second pass then finds kept wrappers with list.Contains, because each
        /// matched wrapper now holds an object taken from list.
        /// </summary>
        public static bool RefreshCollection(ObservableCollection<SelectableMidaBexDevice> collection, List<MidaBexDevice> list, TextBlock noDevicesTextBlock, ListBox listBox)
        {
            foreach (MidaBexDevice item in list)
            {
                SelectableMidaBexDevice selectableItem = collection.FirstOrDefault(searchItem => item.Serial == searchItem.Device.Serial);
                if (selectableItem == null) //Not in collection, add
                {
                    collection.Add(new SelectableMidaBexDevice() { Device = item });
                    continue;
                }

                selectableItem.Device = item;
            }

            // Walking backwards keeps the indices not yet visited valid after each RemoveAt.
            for (int index = collection.Count - 1; index >= 0; index--) //Must be in reverse order
            {
                if (!list.Contains(collection[index].Device)) //Item no longer in OG collection
                {
                    collection.RemoveAt(index);
                }
            }


            //Update UI
            noDevicesTextBlock.Visibility = (collection.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
            listBox.Visibility = (collection.Count == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible);
            // Returns true when at least one device remains, matching the visibility just set.
            return collection.Count != 0;
        }

        /// <summary>
        /// Finds the wrapper by serial rather than by reference, so an item from another collection
        /// with the same serial still updates the entry held here. An item with an unknown serial
        /// is ignored.
        /// </summary>
        public static void ChangeIsSelectedInCollection(ObservableCollection<SelectableMidaBexDevice> collection, SelectableMidaBexDevice item, bool isSelected)
        {
            SelectableMidaBexDevice selectableItem = collection.FirstOrDefault(searchItem => item.Device.Serial == searchItem.Device.Serial);
            if (selectableItem == null) //Not in collection
            {
                return;
            }

            //Just to be safe, set IsSelected based off local collection value not list
            selectableItem.IsSelected = isSelected;
        }
    }
}
