/*
 * VAT rates are loaded per payment provider and country code from the "StoreVat" resource, and
 * rate queries return a rate only within each entry's optional start/end window. Entries are keyed
 * by a "provider-country" string. A row whose Store text does not parse as a PaymentProvider is
 * logged and skipped. The JSON is read into the private DbJson wrapper and copied into a new
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class StoreVatData
	{
		public string Store;
		public string CountryCode;
		public float VatRate;
		public DateTime StartDate;
		public DateTime EndDate;
	}

	public class StoreVatDatabase : MTSingleton<StoreVatDatabase>, ISingleton
	{
		private const string filename = "StoreVat";

		public Dictionary<string, StoreVatData> ByStoreCountryCode = new Dictionary<string, StoreVatData>();
		public ISingleton Init() { return LoadFromResource(); }

		public static StoreVatDatabase LoadFromResource()
		{
			StoreVatDatabase output = new StoreVatDatabase();
			DbJson dbJson = Json.FromJsonResouceFile<DbJson>(filename, true, Json.OptionFlags.PerformVersioning);
			if(dbJson != null)
			{
				StringBuilder updateText = new StringBuilder();
				updateText.Append("VAT Database\n");
				foreach(StoreVatData item in dbJson.StoreVatDataList)
				{
					PaymentProvider paymentProvider;
					if(!Enum.TryParse(item.Store, out paymentProvider))
					{
						XDebug.LogError("StoreVatDatabase: invalid store " + item.Store);
						continue;
					}
                                
					string storeCountryCodeKey = getKey(paymentProvider, item.CountryCode);
					// Indexer assignment means a later row with the same provider and country
					// overwrites an earlier one.
					output.ByStoreCountryCode[storeCountryCodeKey] = item;
					updateText.Append(string.Format("{0} {1} {2} ", paymentProvider, item.CountryCode, item.VatRate) + string.Format("{0} {1}\n", item.StartDate, item.EndDate));
				}
			}
			return output;
		}

		/// <summary>
		/// Return 0.0f if the vat data does not exist for that country.
		/// </summary>
		public float GetVat(PaymentProvider paymentProvider, string countryCode, string debugSource = "")
		{
			// A missing provider/country pair yields a rate of 0 rather than an error.
			string storeCountryCodeKey = getKey(paymentProvider, countryCode);
			StoreVatData vatData;
			if(!ByStoreCountryCode.TryGetValue(storeCountryCodeKey, out vatData))
			{
				return 0f;
			}

			DateTime now = DateTime.UtcNow;
			// A bound left at default(DateTime) is treated as open-ended. Example: a StartDate
			// later than UtcNow makes the rate 0 until that time passes.
			if((vatData.StartDate != default(DateTime) && now < vatData.StartDate) // not yet started.
				|| (vatData.EndDate != default(DateTime) && now > vatData.EndDate)) // already ended.
			{
				return 0.0f;
			}

			return vatData.VatRate;
		}

		private static string getKey(PaymentProvider paymentProvider, string countryCode)
		{
			// The key is the enum name, a hyphen, then the country code exactly as given. The
			// dictionary's default comparer makes the country match case-sensitive.
			return $"{paymentProvider}-{countryCode}";
		}

		private class DbJson
		{
			public List<StoreVatData> StoreVatDataList = new List<StoreVatData>();
		}
	}
}
