/*
 * Looks up Magento regions within a country by region id, by name or by code. Each country's
 * region list is fetched once through Region.List, using the stored URL and session, and cached
 * for the lifetime of the object. GetRegionNameFromRegionId and GetRegionIdFromRegionName wrap the
 * lookups and return an empty string when no single match is found. All value comparisons ignore
 * case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObviNo.Connectors45.Magento
{
    public class RegionHelper
    {
        private readonly string _url;
        private readonly string _sessionId;
        /// <summary>
        /// Cache of region lists keyed by country code. A country is added only after a fetch
        /// returns a non-null list.
        /// </summary>
        private Dictionary<string, Region[]> _regionData;

        public RegionHelper(string url, string sessionId)
        {
            _url = url;
            _sessionId = sessionId;
            _regionData = new Dictionary<string, Region[]>();
        }

        public string GetRegionNameFromRegionId(string country, string regionId)
        {
            TraceWriter.Write("RegionHelper.GetRegionNameFromRegionId({0}, {1})", country, regionId);

            string regionName = String.Empty;

            Region region = GetRegionByRegionId(country, regionId);
            if (region != null)
            {
                // Returns the name as soon as exactly one region matches the id. In every other
                // case the method falls through to the empty string.
                return region.name;
            }

            return regionName;
        }

        public string GetRegionIdFromRegionName(string country, string regionName)
        {
            TraceWriter.Write("RegionHelper.GetRegionIdFromRegionName({0}, {1})", country, regionName);

            string regionId = String.Empty;

            Region region = GetRegionByName(country, regionName);
            if (region != null)
            {
                regionId = region.region_id;
            }

            TraceWriter.Write("RegionHelper.GetRegionIdFromRegionName({0}, {1}) --> {2}", country, regionName, region);

            return regionId;
        }

        /// <summary>
        /// Returns null when nothing matches or when more than one region matches.
        /// </summary>
        public Region GetRegionByName(string country, string regionName)
        {
            TraceWriter.Write("RegionHelper.GetRegionByName({0}, {1})", country, regionName);

            Region region = null;
            Region[] regionData = GetRegionDataByCountry(country);
            if (regionData != null)
            {
                IEnumerable<Region> regionQuery = from re in regionData
                                                  where string.Compare(regionName, re.name, true) == 0
                                                  select re;

                // Two regions that share a name give no result rather than the first of them.
                // Codes are tried only when no name matched at all, so an ambiguous name never
                // falls back to a code lookup.
                if (regionQuery.Count() == 1)
                {
                    region = regionQuery.Single();
                }
                else if (regionQuery.Count() == 0)
                {
                    IEnumerable<Region> regionCodeQuery = from re in regionData
                                                          where string.Compare(regionName, re.code, true) == 0
                                                          select re;

                    // Example: "TX" matches no region name, but if exactly one region has the code
                    // tx, that region is returned.
                    if (regionCodeQuery.Count() == 1)
                    {
                        region = regionCodeQuery.Single();
                    }
                }
            }

            return region;
        }

        public Region GetRegionByRegionId(string country, string regionId)
        {
            TraceWriter.Write("RegionHelper.GetRegionByRegionId({0}, {1})", country, regionId);

            Region region = null;
            Region[] regionData = GetRegionDataByCountry(country);
            if (regionData != null)
            {
                IEnumerable<Region> regionQuery = from re in regionData
                                                  where string.Compare(regionId, re.region_id, true) == 0
                                                  select re;

                // Duplicate ids count as no match, the same as an unknown id.
                if (regionQuery.Count() == 1)
                {
                    region = regionQuery.Single();
                }
            }

            return region;
        }

        private Region[] GetRegionDataByCountry(string country)
        {
            TraceWriter.Write("RegionHelper.GetRegionByCountry({0})", country);

            Region[] output = null;
            // Keys use the Dictionary's default case-sensitive comparer, so "GB" and "gb" are
            // fetched and cached separately.
            if (_regionData.ContainsKey(country))
            {
                output = _regionData[country];
            }
            else
            {
                Region[] regionData = GetRegionList(country);
                // A null list is not cached, so the next call for that country asks the server
                // again.
                if (regionData != null)
                {
                    _regionData.Add(country, regionData);
                    output = regionData;
                }
            }

            return output;
        }

        private Region[] GetRegionList(string countryCode)
        {
            string funcName = string.Format("RegionHelper.GetRegionList() - Region.List({0})", countryCode);
            return Helper.HandleResponse(Region.List(_url, _sessionId, countryCode), funcName);
        }
    }
}
