/*
 * Builds flat search-index documents from company, user, network, station, sensor and
 * service-record profiles. Each ToIndexDocument overload sets TableType and Id, a Title, a
 * readable Body and a space-separated Tags string. The network, station and service-record
 * overloads also store IndexItemMetadata as JSON in Metadata. Optional related profiles only add
 * text, appending Tags tokens and Body lines in the order each method checks them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velsavel.Data.Types;
using ServiceStack.Text;

namespace Velsavel.Data
{
	public static class VelsavelIndexerExtensions
	{
		#region VelsavelIndexedDocument

		/// <summary>
		/// Assigns nine fields by reference. Metadata is not copied, so doc keeps its own.
		/// </summary>
		public static void CopyToIndexDocument(this VelsavelIndexedDocument src, VelsavelIndexedDocument doc)
		{
			doc.TableType = src.TableType;
			doc.Id = src.Id;
			doc.CompanyId = src.CompanyId;
			doc.Title = src.Title;
			doc.Body = src.Body;
			doc.Tags = src.Tags;
			doc.GPSAccuracy = src.GPSAccuracy;
			doc.GPSLat = src.GPSLat;
			doc.GPSLong = src.GPSLong;
		}

		#endregion

		#region ToIndexDocument

		/// <summary>
		/// CompanyId is left null, and GPS and Metadata keep their defaults. String.Join on one
		/// value returns just "Company". Null Email, Phone or Address become empty text in Body.
		/// </summary>
		public static VelsavelIndexedDocument ToIndexDocument(this CompanyProfile item)
		{
			return new VelsavelIndexedDocument()
			{
				TableType = "CompanyProfile",
				Id = item.Id,
				CompanyId = null,
				Title = item.Name,
				Body = "Email: " + item.Email + " Phone: " + item.Phone + "\r\n" +
						"Address:" + item.Address,
				Tags = String.Join(" ", "Company"),
			};
		}

		/// <summary>
		/// Users get empty Tags and no GPS or Metadata, so only Title and Body hold searchable
		/// text.
		/// </summary>
		public static VelsavelIndexedDocument ToIndexDocument(this UserProfile item)
		{
			return new VelsavelIndexedDocument()
			{
                TableType = "UserProfile",
                Id = item.Id,
                CompanyId = item.CompanyId,
                Title = item.Name,
                Body = "Email: " + item.Email + " Phone: " + item.Phone + "\r\n" +
                        "Address:" + item.Address,
                Tags = "",
            };
		}

		/// <summary>
		/// String.Join turns any null among the tag values into an empty item, which leaves
		/// adjacent spaces instead of throwing.
		/// </summary>
		public static VelsavelIndexedDocument ToIndexDocument(this NetworkProfile item, CompanyProfile company = null)
		{
			var doc = new VelsavelIndexedDocument()
			{
				TableType = "NetworkProfile",
				Id = item.Id,
				CompanyId = item.CompanyId,
				Title = item.Name,
				Body =
					"Network Code: " + item.NetworkCode + " Letters: " + item.NetworkLetters + "\r\n" +
					"Radio: " + item.NetworkAddress + "\r\n" +
					"Product Code: " + item.ProductCode,
				Tags =
					String.Join(" ", "Network", item.ProductCode, item.NetworkCode, item.NetworkLetters, item.NetworkAddress, item.UID),
				GPSAccuracy = item.GPSAccuracy,
				GPSLat = item.GPSLat,
				GPSLong = item.GPSLong,
			};
			// A company adds a single token such as "CompanyId7" for Id 7, puts its name in Tags,
			// and adds its name as a final Body line.
			if (company != null)
			{
				doc.Tags = String.Join(" ", doc.Tags, String.Format("CompanyId{0}", company.Id), company.Name);
				doc.Body += String.Format("\r\n{0}", company.Name);
			}
			// CompanyName is null without a company, while CompanyId still comes from the network
			// itself.
			doc.Metadata = JsonSerializer.SerializeToString(new IndexItemMetadata()
			{
				CompanyId = item.CompanyId,
				GpsLat = item.GPSLat,
				GpsLong = item.GPSLong,
				ProductCode = item.ProductCode,
				LastUtc = item.LastContactTimeUtc,
				CompanyName = company != null ? company.Name : null,
			});

			return doc;
		}
		
		/// <summary>
		/// In Metadata, NetworkId is taken from ConnectionId, and NetworkName and CompanyName stay
		/// null unless those profiles are passed.
		/// </summary>
		public static VelsavelIndexedDocument ToIndexDocument(this StationProfile item, CompanyProfile company = null, NetworkProfile network = null, IEnumerable<SensorProfile> sensors = null)
		{
			var doc = new VelsavelIndexedDocument()
			{
				TableType = "StationProfile",
				Id = item.Id,
				CompanyId = item.CompanyId,
				Title = item.Name,
				Body =
					"Serial: " + item.UID + " Uid: " + item.NetworkUid + "\r\n" +
					"Radio: " + item.NetworkAddress + "\r\n" +
					"Product Code: " + item.ProductCode,
				Tags =
					String.Join(" ", "Station", item.ProductCode, item.Location, item.Site, item.NetworkUid, item.NetworkAddress, item.UID),
				GPSAccuracy = item.GPSAccuracy,
				GPSLat = item.GPSLat,
				GPSLong = item.GPSLong,
				Metadata = JsonSerializer.SerializeToString(new IndexItemMetadata()
				{
					NetworkId = item.ConnectionId,
					CompanyId = item.CompanyId,
					GpsLat = item.GPSLat,
					GpsLong = item.GPSLong,
					ProductCode = item.ProductCode,
					StationName = item.Name,
					LastUtc = item.LastContactTimeUtc,
					NetworkName = network != null ? network.Name : null,
					CompanyName = company != null ? company.Name : null,
				}),
			};
			// Adds two tokens from Uid.GetCyvevoUID on NetworkUid, with arguments 5 and 6, before
			// any sensor, network or company text.
			doc.Tags = String.Join(" ", doc.Tags, Uid.GetCyvevoUID(item.NetworkUid, 5), Uid.GetCyvevoUID(item.NetworkUid, 6));
			// Count() and the foreach each enumerate sensors, so a lazy sequence runs twice. A
			// sensor with short name Temp, tag Air and Uid 12 adds "Temp(Air) Uid: 12"; a blank
			// tag drops the parentheses.
			if (sensors != null && sensors.Count() > 0) {
				
				foreach (var p in sensors){
					doc.Body += String.Format(
						"\r\n{0}{1} Uid: {2}",
						p.DataTypeShortName,
						String.IsNullOrWhiteSpace(p.DataTypeTag) ? "" : "(" + p.DataTypeTag + ")",
						p.Uid
						);
					doc.Tags = String.Join(" ", doc.Tags, p.Uid);
				}
			}
			
			// Network text goes after the sensor lines and before the company text, which fixes
			// the line order in Body.
			if (network != null)
			{
				doc.Tags = String.Join(" ", doc.Tags, String.Format("NetworkId{0}", network.Id), network.Name, 
					network.NetworkCode);
				doc.Body += String.Format("\r\nNetwork: {0} {1} {2}", network.Name, network.NetworkCode, network.NetworkLetters);
			}
			if (company != null)
			{
				doc.Tags = String.Join(" ", doc.Tags, String.Format("CompanyId{0}", company.Id), company.Name);
				doc.Body += String.Format("\r\n{0}", company.Name);
			}
			
			return doc;
		}

		/// <summary>
		/// GPSAccuracy is set to null and no Metadata is written. DataType appears both in Body and
		/// as a tag.
		/// </summary>
		public static VelsavelIndexedDocument ToIndexDocument(this SensorProfile item)
		{
			var doc = new VelsavelIndexedDocument()
			{
				TableType = "SensorProfile",
				Id = item.Id,
				CompanyId = item.CompanyId,
				Title = item.Name,
				Body =
					"Data Type: " + item.DataType + " Uid: " + item.Uid + "\r\n" +
					"Product Code: " + item.ProductCode,
				Tags =
					String.Join(" ", "Sensor", item.ProductCode, item.Uid, item.DataType),
				GPSAccuracy = null,
				GPSLat = item.GPSLat,
				GPSLong = item.GPSLong,
			};

			return doc;
		}

		/// <summary>
		/// Each overload fills only the properties it has data for. StationId, UserId, Type and
		/// Status are set only by the service-record overload.
		/// </summary>
		public class IndexItemMetadata
		{
			public int? StationId { get; set; }
			public int? NetworkId { get; set; }
			public int? CompanyId { get; set; }
			public int? UserId { get; set; }

			public string StationName { get; set; }
			public string NetworkName { get; set; }
			public string CompanyName { get; set; }
			public string UserName { get; set; }
			public double? GpsLat { get; set; }
			public double? GpsLong { get; set; }
			public double? GpsAccuracy { get; set; }

			public string ProductCode { get; set; }
			public string Type { get; set; }
			public string Status { get; set; }
			public DateTime? LastUtc { get; set; }
		}

		/// <summary>
		/// Title names the most specific related profile: the station, else the network, else the
		/// company. For example, ServiceType "Repair", Id 42 and station North give "Repair 42 for
		/// North". GPS falls back from station to network to null in the same way.
		/// </summary>
		public static VelsavelIndexedDocument ToIndexDocument(this ServiceRecord item, 
			CompanyProfile company = null, NetworkProfile network = null, StationProfile station = null, 
			UserProfile assignedUser = null, IEnumerable<SensorProfile> sensors = null)
		{
			// Tags start with "Service" and a token such as "StatusOpen". Without a station, the
			// two empty items leave trailing spaces.
			var doc = new VelsavelIndexedDocument()
			{
				TableType = "ServiceRecord",
				Id = item.Id,
				CompanyId = item.CompanyId,
				Title = "" + item.ServiceType + " " + item.Id + 
					(station != null ? " for " + station.Name : (network != null ? " for " + network.Name : (company != null ? " for " + company.Name : ""))),
				Body =
					item.Status + "\r\n" +
					item.Description,
				
				Tags =
					String.Join(" ", "Service", "Status" + item.Status, station != null ? station.UID : "", station != null ? station.Name : ""),

				GPSAccuracy = station == null ? (network == null ? null : network.GPSAccuracy) : station.GPSAccuracy,
				GPSLat = station == null ? (network == null ? null : network.GPSLat) : station.GPSLat,
				GPSLong = station == null ? (network == null ? null : network.GPSLong) : station.GPSLong,
				Metadata = JsonSerializer.SerializeToString(new IndexItemMetadata()
				{
					StationId = item.StationId,
					NetworkId = item.NetworkId,
					CompanyId = item.CompanyId,
					UserId = item.AssignedUserId,
					StationName = station != null ? station.Name : null,
					NetworkName = network != null ? network.Name : null,
					CompanyName = company != null ? company.Name : null,
					UserName = assignedUser != null ? assignedUser.Name : null,
					GpsLat = station == null ? (network == null ? null : network.GPSLat) : station.GPSLat,
					GpsLong = station == null ? (network == null ? null : network.GPSLong) : station.GPSLong,
					ProductCode = station != null ? station.ProductCode : null,
					Type = item.ServiceType,
					Status = item.Status,
				}),
			};
			// Related profiles are appended in the order station, network, company, user, sensors.
			// A station adds its id token, its name, two GetCyvevoUID forms and serial, uid, radio
			// and product-code lines.
			if (station != null)
			{
				doc.Tags = String.Join(" ", doc.Tags, String.Format("StationId{0}", station.Id), station.Name,
					Uid.GetCyvevoUID(station.NetworkUid, 5), Uid.GetCyvevoUID(station.NetworkUid, 6));
				doc.Body += String.Format(
					"\r\n" +
					"Serial: {0} Uid: {1}\r\n" +
					"Radio: {2}\r\n" +
					"Product Code: {3}",
					station.UID, station.NetworkUid, station.NetworkAddress, station.ProductCode);
			}
			if (network != null)
			{
				doc.Tags = String.Join(" ", doc.Tags, String.Format("NetworkId{0}", network.Id), network.Name, 
					network.NetworkCode);
				doc.Body += String.Format("\r\nNetwork: {0} {1} {2}", network.Name, network.NetworkCode, network.NetworkLetters);
			}
			if (company != null)
			{
				doc.Tags = String.Join(" ", doc.Tags, String.Format("CompanyId{0}", company.Id), company.Name);
				doc.Body += String.Format("\r\n{0}", company.Name);
			}
			// The user becomes one tag with the name in single quotes, e.g. "Assigned'Ann'", and
			// adds no Body text.
			if (assignedUser != null)
			{
				doc.Tags = String.Join(" ", doc.Tags, "Assigned'" + assignedUser.Name + "'");
			}
			if (sensors != null && sensors.Count() > 0)
			{
				
				foreach (var p in sensors){
					doc.Body += String.Format(
						"\r\n{0}{1} Uid: {2}",
						p.DataTypeShortName,
						String.IsNullOrWhiteSpace(p.DataTypeTag) ? "" : "(" + p.DataTypeTag + ")",
						p.Uid
						);
					doc.Tags = String.Join(" ", doc.Tags, p.Uid);
				}
			}
			
			return doc;
		}

		public class NetworkMetadata
		{
			public int? StationId { get; set; }
			public int? CompanyId { get; set; }
			public double? GpsLat { get; set; }
			public double? GpsLong { get; set; }
			public double? GpsAccuracy { get; set; }

			public string ProductCode { get; set; }
		}

		#endregion

	}
}
