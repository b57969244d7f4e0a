/*
 * Finds a country's regions by name, code or id. Each country's region list is fetched from a
 * remote service through Region.List, using the stored url and session id. Lists are cached per
 * country for the life of the instance, so later lookups for the same country make no further
 * remote call. A null list is not cached, so the next lookup for that country fetches it again.
 * When no single region matches, the lookups return null and the string variants return an empty
 * string.
 */
using System.Collections.Generic;
using System.Linq;
using Realisable.Log;

namespace ObviNo.Connectors45.Magento
{
    // Helper class to search for regions by name, code or id.
    public class RegionHelper
    {
        private readonly string _url;
        private readonly string _sessionId;
        /// <summary>
        /// Keyed by the country exactly as passed, using the default case-sensitive comparer, so
        /// "us" and "US" are cached separately. A null country throws.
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
            TraceWriter.Write(string.Format("RegionHelper.GetRegionNameFromRegionId({0}, {1})", country, regionId));

            var result = string.Empty;
            var region = GetRegionByRegionId(country, regionId);

            // Gives the region's name when exactly one region has the id, and an empty string
            // otherwise.
            if (region != null)
                return region.name;

            return result;
        }

        public string GetRegionIdFromRegionName(string country, string regionName)
        {
            TraceWriter.Write(string.Format("RegionHelper.GetRegionIdFromRegionName({0}, {1})", country, regionName));

            var result = string.Empty;
            var region = GetRegionByName(country, regionName);

            if (region != null)
            {
                result = region.region_id;
            }

            TraceWriter.Write(string.Format("RegionHelper.GetRegionIdFromRegionName({0}, {1}) --> {2}", country, regionName, region));

            return result;
        }

        public Region GetRegionByName(string country, string regionName)
        {
            TraceWriter.Write(string.Format("RegionHelper.GetRegionByName({0}, {1})", country, regionName));

            Region result = null;
            var regions = GetRegionDataByCountry(country);

            if (regions != null)
            {
                // Names are compared case-insensitively, and exactly one match is required. When
                // several regions share the name, the result is null and codes are not tried.
                var regionQuery = regions.Where(re => string.Compare(regionName, re.name, true) == 0);
                if (regionQuery.Count() == 1)
                {
                    result = regionQuery.Single();
                }
                else
                if (regionQuery.Count() == 0)
                {
                    // Codes are tried only when no name matches, so "ca" finds the region with
                    // code "CA" only if no region is named "ca".
                    var regionCodeQuery = regions.Where(re => string.Compare(regionName, re.code, true) == 0);
                    if (regionCodeQuery.Count() == 1)
                    {
                        result = regionCodeQuery.Single();
                    }
                }
            }

            return result;
        }

        public Region GetRegionByRegionId(string country, string regionId)
        {
            TraceWriter.Write(string.Format("RegionHelper.GetRegionByRegionId({0}, {1})", country, regionId));

            Region result = null;
            var regions = GetRegionDataByCountry(country);

            if (regions != null)
            {
                // Ids are compared as strings, case-insensitively, and duplicate ids yield null.
                var regionQuery = regions.Where(re => string.Compare(regionId, re.region_id, true) == 0);
                if (regionQuery.Count() == 1)
                {
                    result = regionQuery.Single();
                }
            }

            return result;
        }

        private Region[] GetRegionDataByCountry(string country)
        {
            TraceWriter.Write(string.Format("RegionHelper.GetRegionByCountry({0})", country));

            Region[] result = null;

            // A cache hit avoids a remote call.
            if (_regionData.ContainsKey(country))
            {
                result = _regionData[country];
            }
            else
            {
                // A null result is returned without being stored, so a failed fetch is retried
                // later.
                var regionData = GetRegionList(country);
                if (regionData != null)
                {
                    _regionData.Add(country, regionData);
                    result = regionData;
                }
            }

            return result;
        }

        private Region[] GetRegionList(string countryCode)
        {
            const string METHOD = "RegionHelper.GetRegionList()";
            var summary = string.Format("{0} - Region.List({1})", METHOD, countryCode);

            // Passes the Region.List response and a summary label to Helper.HandleResponse, and
            // returns its result as the region array.
            return Helper.HandleResponse<Region[]>(Region.List(_url, _sessionId, countryCode), summary);
        }
    }
}
