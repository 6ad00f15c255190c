/*
 * Gathers what a rendered DashboardContainer produced into the lists sent back to OEM clients, and
 * forwards a client command to one component of the container.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor.OEMServices
{
	class DashboardHelper
	{
		public static void CollectBinaryData(DashboardContainer container, List<BinaryData> binaryData)
		{
			// Bag entries that are byte arrays become Bytes and strings become String; values of
			// any other type are skipped.
			if (container.BinaryBag != null && container.BinaryBag.Count > 0)
			{
				IDictionaryEnumerator e = container.BinaryBag.GetEnumerator();
				while (e.MoveNext())
				{
					if (e.Value is byte[])
					{
						binaryData.Add(new BinaryData(BinaryDataType.Bytes, (string)e.Key, e.Value));
					}
					else if (e.Value is string)
					{
						binaryData.Add(new BinaryData(BinaryDataType.String, (string)e.Key, e.Value));
					}
				}
			}

			if (container.BinarySnapshots != null && container.BinarySnapshots.Count > 0)
			{
				IDictionaryEnumerator e = container.BinarySnapshots.GetEnumerator();
				while (e.MoveNext())
				{
					if (e.Value is byte[])
					{
						string tmp = (string)e.Key;

						// Keeps only the part after the last backslash, so "a\b\c.png" becomes
						// "c.png". A key with no backslash gives -1 + 1 = 0 and stays whole.
						tmp = tmp.Substring(tmp.LastIndexOf('\\') + 1);

						BinaryData bd = new BinaryData(BinaryDataType.Bytes, tmp, e.Value);
						// Contains compares by Key through BinaryData.Equals, so a snapshot whose
						// name matches an item already in the list is not added again.
						if (!binaryData.Contains(bd))
						{
							binaryData.Add(bd);
						}
					}
				}
			}
		}

		public static void CollectImageMaps(DashboardContainer container, List<ImageMap> imageMaps)
		{
			if (container.ImageMaps != null && container.ImageMaps.Count > 0)
			{
				IDictionaryEnumerator e = container.ImageMaps.GetEnumerator();
				while (e.MoveNext())
				{
					imageMaps.Add(new ImageMap((string)e.Key, (string)e.Value));
				}
			}
		}


		/// <summary>
		/// Returns null when no column has that id or the column holds no component.
		/// </summary>
		public static DashboardComponent RedirectToComponent(DashboardContainer container, string partId, string command, string parameters)
		{
			ContainerColumn cc = container.FindColumnById(partId);
			if (cc != null && cc.InnerComponent != null)
			{
				DashboardComponent dc = cc.InnerComponent;

				// "redraw" returns the component as it is; any other command is passed on to it
				// first.
				if (!command.Equals("redraw"))
				{
					dc.ConsumeRequest(command, parameters);
				}

				return dc;
			}

			return null;
		}
		
	}
}
