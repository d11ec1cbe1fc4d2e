/*
 * Decides which devices may be connected to which. AllowedToConnect applies a chain of per-type
 * rules to a pair of devices and a list of existing connections given as string lists, returning
 * true at the first rule that allows the pair and false if none does. The extension methods ask
 * ConnectionRuleManager instead, using DataManager's device list and per-device connections.
 * GetAllowedToConnectList filters online devices, GetAllowedToConnect narrows that list after
 * adding proposed connections to a selection, and ComputeIsCallAllowed checks the list as seen
 * from the other device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenraNorLib;

namespace FenraNor
{
	public static class MidaBexDeviceExtensions
	{
		/// <summary>
		/// True when neither character is '3' or '9'. Callers pass the first two characters of
		/// field 4 of an entry, so "12" passes and "93" does not.
		/// </summary>
		private static bool IsVideo(char id1, char id2)
		{
			return (id1 != '3') && (id2 != '3') && (id1 != '9') && (id2 != '9');
		}

		/// <summary>
		/// Each entry of listAllConns holds two serials at indexes 0 and 1, and field 4, when
		/// present, is read as characters. Every type test uses GetType(), so only exact types
		/// match, not subclasses. Rules run in order: a headset already holding two connections, or
		/// a DDesktop without Decode settings, returns false at once; otherwise the first rule that
		/// returns true wins.
		/// </summary>
		public static bool AllowedToConnect(MidaBexDevice dev1, MidaBexDevice dev2, List<List<string>> listAllConns)
		{
			// Entries that already link dev1 and dev2, in either direction.
			List<List<string>> list = new List<List<string>>();
			for (int i = 0; i < listAllConns.Count; i++)
			{
				if ((dev1.Serial == listAllConns[i][0] && dev2.Serial == listAllConns[i][1]) ||
				   (dev1.Serial == listAllConns[i][1] && dev2.Serial == listAllConns[i][0]))
				{
					list.Add(listAllConns[i]);
				}
			}
			// A headset as dev2 is refused once two or more entries name its serial. With fewer
			// than two entries in total that cannot happen, so the count is skipped.
			if (dev2.GetType() == typeof(Headset) && listAllConns.Count >= 2)
			{
				// Check the connections number
				int count = 0;
				for (int i = 0; i < listAllConns.Count; i++)
				{
					if (dev2.Serial == listAllConns[i][0] || dev2.Serial == listAllConns[i][1])
						count++;
				}
				if (count >= 2)
					return false;
			}
			// Check how many connections has dev1
			if (dev1.GetType() == typeof(Headset))
			{
				int count = 0;
				// This count uses DataManager's live ConnectionsList, comparing devices with ==,
				// not the listAllConns passed in.
				for (int i = 0; i < DataManager.Instance.ConnectionsList.Count; i++)
				{
					if (DataManager.Instance.ConnectionsList[i].Device1 == dev1 || DataManager.Instance.ConnectionsList[i].Device2== dev1)
					{
						count++;
					}
				}
				if (count >= 2)
				{
					return false;
				}
			}
			if (dev2.GetType() == typeof(Headset))
			{
				if (dev1.GetType() == typeof(Nodecom) || dev1.GetType() == typeof(Headset) || dev1.GetType() == typeof(DDesktop))
				{
					// A headset or Nodecom connecting to a headset with no link yet is allowed at
					// once. A DDesktop source always goes on to the field-4 check below.
					if (dev1.GetType() != typeof(DDesktop))
					{
						if (list.Count == 0)
						{
							return true;
						}
					}
					// Allowed unless some existing link between the pair has '3' in either of the
					// first two characters of field 4. Entries with fewer than five fields are
					// ignored.
					bool connected = false;
					for (int i = 0; i < list.Count; i++)
					{
						if (list[i].Count >= 5)
						{
							if ((list[i][4][0] == '3' || list[i][4][1] == '3'))
							{
								connected = true;
							}
						}
					}
					if (!connected)
					{
						return true;
					}
				}
			}

			if (dev2.GetType() == typeof(Nodecom))
			{
				if (list.Count == 0)
				{
					if (dev1.GetType() == typeof(Headset) || dev1.GetType() == typeof(Nodecom) || dev1.GetType() == typeof(DDesktop))
					{
						return true;

					}
				}
			}
			// Encoder - Decoder
			if (list.Count == 0 && dev1.GetType() == typeof(Encoder) && dev2.GetType() == typeof(Decoder) && dev1.ListDevices.Count == 0)
			{
				// For an Encoder with empty ListDevices and an unlinked Decoder, any entry whose
				// first serial is dev2 marks it as connected, whatever its field 4 holds. The pair
				// is therefore allowed only when dev2 is the first serial of no entry.
				bool connected = false;
				for (int i = 0; i < listAllConns.Count; i++)
				{
					if (dev2.Serial == listAllConns[i][0])
					{
						if (listAllConns[i].Count >= 5 && IsVideo(listAllConns[i][4][0], listAllConns[i][4][1]))
						{
							connected = true;
						}
						else
						{
							connected = true;
						}
					}
				}
				if (!connected)
				{
					return true;
				}
			}
			// Headset
			if (list.Count == 0 && dev2.GetType() == typeof(Decoder))
			{
				if (dev1.GetType() == typeof(Headset) || dev1.GetType() == typeof(Decoder) || dev1.GetType() == typeof(DDesktop))
				{
					// The same test as above, for a headset, decoder or DDesktop feeding an
					// unlinked decoder.
					bool connected = false;
					for (int i = 0; i < listAllConns.Count; i++)
					{
						if (dev2.Serial == listAllConns[i][0])
						{
							if (listAllConns[i].Count >= 5 && IsVideo(listAllConns[i][4][0], listAllConns[i][4][1]))
							{
								connected = true;
							}
							else
							{
								connected = true;
							}
						}
					}
					if (!connected)
					{
						return true;
					}
				}
			}
			if (dev1.GetType() == typeof(Nodecom) && dev2.GetType() == typeof(DDesktop))
			{
				if (list.Count == 0)
				{
					// Nodecom connected to a DD empty must me allowed always.
					return true;
				}
			}

			if ((dev1.GetType() == typeof(Encoder) && dev2.GetType() == typeof(DDesktop) && dev1.ListDevices.Count == 0)
				|| (dev1.GetType() == typeof(Decoder) && dev2.GetType() == typeof(DDesktop)))
			{
				if (list.Count == 0)
				{
					if (dev2.Settings.Decode == null)
					{
						// There are some devices that are in the factory settings company group but are not taken from the db
						// So we must prevent the crash
						return false;
					}
					// As with decoders, the DDesktop is accepted only if its serial is the first
					// serial of no entry.
					bool connected = false;

					for (int i = 0; i < listAllConns.Count; i++)
					{
						if (dev2.Serial == listAllConns[i][0])
						{
							if (listAllConns[i].Count >= 5 && IsVideo(listAllConns[i][4][0], listAllConns[i][4][1]))
							{
								connected = true;
							}
							else
							{
								connected = true;
							}
						}
					}
					if (!connected)
					{
						return true;
					}
				}
			}
			// From Headset to DD is allowed maximum ONE VIDEO CONNECTION + ONE AUDIO CONNECTION.
			if (dev1.GetType() == typeof(Headset) && dev2.GetType() == typeof(DDesktop) && list.Count < 2)
			{
				// Counts the headset's connections from DataManager rather than from listAllConns.
				// Two connections already refuse the pair, whatever the cases below would say.
				List<NSConnection> headsetConns = DataManager.Instance.GetConnectionsFor(dev1);

				if (headsetConns.Count == 2)
					return false;

				bool headsetHasVideo = false;
				// Only the first of the headset's connections is tested for video.
				if (headsetConns.Count > 0)
					headsetHasVideo = headsetConns[0].IsVideoConnection();


				bool videoConnection = false;
				// True when dev2 is the first serial of an entry that passes IsVideo.
				for (int i = 0; i < listAllConns.Count; i++)
				{
					if (dev2.Serial == listAllConns[i][0])
					{
						if (listAllConns[i].Count >= 5 && IsVideo(listAllConns[i][4][0], listAllConns[i][4][1]))
						{
							videoConnection = true;
						}
					}
				}

				if (!videoConnection && list.Count == 0 && !headsetHasVideo)
				{
					return true;
				}

				// Example: dev2 has no video entry, the first pair entry's field 4 starts with
				// '3', and the headset has no video, so this returns true. If the headset does
				// have video, the next block still allows the pair when the headset holds exactly
				// one connection.
				if (!videoConnection && list.Count > 0 && list[0].Count >= 5)
				{
					if ((list[0][4][0] == '3' || list[0][4][1] == '3'))
					{
						if (!headsetHasVideo)
						{
							return true;
						}
					}
				}

				if (!videoConnection && list.Count > 0 && list[0].Count >= 5)
				{
					if (headsetConns.Count == 1)
						return true;
				}
				else
				{
					// Reached when dev2 has a video entry, there is no pair entry, or the first
					// pair entry has fewer than five fields. A single pair link is then allowed if
					// the headset has no connections or its first one is video. With no pair link,
					// the connection is allowed when the headset holds exactly one connection.
					if (videoConnection && list.Count == 1 && (headsetConns.Count == 0 || headsetHasVideo))
						return true;

					if (list.Count == 0 && headsetConns.Count == 1)
						return true;
				}
			}
			// From DD to DD we allow max 1 video + 1 USB and remove all other
			if (dev1.GetType() == typeof(DDesktop) && dev2.GetType() == typeof(DDesktop) && list.Count < 3)
			{
				// Allowed unless dev2 is the first serial of a video entry and a USB link already
				// joins the pair. Three or more pair links skip this rule.
				bool videoConnection = false;
				bool usbConnection = false;
				for (int i = 0; i < listAllConns.Count; i++)
				{
					if (dev2.Serial == listAllConns[i][0])
					{
						if (listAllConns[i].Count >= 5 && IsVideo(listAllConns[i][4][0], listAllConns[i][4][1]))
						{
							videoConnection = true;
						}
					}
				}
				for (int i = 0; i < list.Count; i++)
				{
					if (list[i].Count >= 5 && NSConnection.GetConnectionType(list[i].ToArray()) == NSConnectionType.NS_TYPE_USB)
					{
						// Is a usb connection
						usbConnection = true;
					}
				}
				if (!videoConnection || !usbConnection)
				{
					return true;
				}
			}
			// Two NSData devices are allowed only when both have empty ListDevices.
			if (dev1.GetType() == typeof(NSData) && dev2.GetType() == typeof(NSData) && dev1.ListDevices.Count == 0 && dev2.ListDevices.Count == 0)
			{
				return true;
			}
			return false;
		}

		public static List<MidaBexDevice> GetAllowedToConnectList(this MidaBexDevice instance)
		{
			// Candidates are the online devices whose serial differs from instance's and for which
			// ConnectionRuleManager.CanConnect returns at least one connection type.
			List<MidaBexDevice> list = new List<MidaBexDevice>();
			foreach (MidaBexDevice dev in DataManager.Instance.DeviceList)
			{
				if (dev.Serial != instance.Serial && dev.IsOnline)
				{
					var conns = DataManager.Instance.GetConnectionsFor(instance);
					var connsToOther = DataManager.Instance.GetConnectionsFor(dev);

					if (ConnectionRuleManager.CanConnect(instance, conns, dev, connsToOther).Count > 0)
						list.Add(dev);
				}
			}
			return list;
		}

		public static List<MidaBexDevice> GetAllowedToConnect(this MidaBexDevice instance, List<FenraNorLib.MidaBexDevice> selected)
		{
			var list = instance.GetAllowedToConnectList();

			// Connections proposed to the selected devices are appended to tmpConns in turn, so
			// each later selection is checked against the earlier ones. Straight and Both put
			// instance first; Inverted puts the selected device first.
			var tmpConns = DataManager.Instance.GetConnectionsFor(instance);
			for (var i = 0; i < selected.Count; i++)
			{
				var connFrom = DataManager.Instance.GetConnectionsFor(selected[i]);
				var connTypes = ConnectionRuleManager.CanConnectOrdered(instance, tmpConns, selected[i], connFrom);
				foreach (var conn in connTypes)
				{
					if (conn.Order == NSConnectionOrder.Straight || conn.Order == NSConnectionOrder.Both)
					{
						tmpConns.Add(NSConnectionFactory.CreateConnection(conn.Type, instance, selected[i]));
					}
					else if (conn.Order == NSConnectionOrder.Inverted)
					{
						tmpConns.Add(NSConnectionFactory.CreateConnection(conn.Type, selected[i], instance));
					}
				}
			}
			List<MidaBexDevice> ret = new List<MidaBexDevice>();
			// Keeps only the candidates that CanConnect still accepts once the proposed
			// connections are counted on instance's side.
			foreach (var dev in list)
			{
				var conns = DataManager.Instance.GetConnectionsFor(dev);
				if (ConnectionRuleManager.CanConnect(instance, tmpConns, dev, conns).Count > 0)
					ret.Add(dev);
			}
			return ret;
		}

		public static bool ComputeIsCallAllowed(this MidaBexDevice instance, string serial)
		{
			// A device may always call itself, and an offline device may not call any other.
			if (serial == instance.Serial)
				return true;
			if (!instance.IsOnline)
				return false;

			// Take the device on the server to check new conns
			FenraNorLib.MidaBexDevice toDev =
                FenraNorLib.DataManager.Instance.GetDeviceBySerial(serial);
            if (toDev == null)
                return false;

            var availableDevices = toDev
                .GetAllowedToConnectList();

            // The answer is taken from the target's side: instance must appear in the list the
            // target device computes for itself.
            if (availableDevices.FirstOrDefault(item => item.Serial == instance.Serial) != null)
				return true;

            return false;
		}
	}
}
