/*
 * Resolves region names and ids within a country against region lists fetched by Region.List with
 * the stored url and session id, caching each country's list so later lookups reuse it. Every
 * public lookup goes through GetRegionDataByCountry, which fetches on first use of a country. Name
 * lookup matches by name first, then by code, case-insensitively, and yields null unless exactly
 * one region matches. The two string-returning methods turn a missing region into an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObviNo.Connectors45.Magento
{
    public class RegionHelper
    {
        private readonly String _url;
        private readonly String _sessionId;
        /// <summary>
        /// Keyed by the country string exactly as passed; the default comparer is case-sensitive,
        /// so "us" and "US" are fetched and cached separately. Only non-null fetch results are
        /// stored.
        /// </summary>
        private Dictionary<String, Region[]> _regionData;

        public RegionHelper(String url, String sessionId)
        {
            _url = url;
            _sessionId = sessionId;

            _regionData = new Dictionary<String, Region[]>();
        }

        /// <summary>
        /// Returns the matched region's name, or an empty string when the country has no list or
        /// the id does not match exactly one region.
        /// </summary>
        public String GetRegionNameFromRegionId(String country, String regionId)
        {
            TraceWriter.Write(String.Format("RegionHelper.GetRegionNameFromRegionId({0}, {1})", country, regionId));

            String regionName = String.Empty;

            Region region = GetRegionByRegionId(country, regionId);

            if (region != null)
            {
                return region.name;
            }

            return regionName;
        }

        public String GetRegionIdFromRegionName(String country, String regionName)
        {
            TraceWriter.Write(String.Format("RegionHelper.GetRegionIdFromRegionName({0}, {1})", country, regionName));

            String regionId = String.Empty;

            Region region = GetRegionByName(country, regionName);

            if (region != null)
            {
                regionId = region.region_id;
            }

            TraceWriter.Write(String.Format("RegionHelper.GetRegionIdFromRegionName({0}, {1}) --> {2}", country, regionName, region));

            return regionId;
        }

        /// <summary>
        /// Names take precedence and codes are tried only when no name matches, so two regions
        /// sharing a name yield null even if the input is also a unique code.
        /// </summary>
        public Region GetRegionByName(String country, String regionName)
        {
            TraceWriter.Write(String.Format("RegionHelper.GetRegionByName({0}, {1})", country, regionName));

            Region region = null;

            Region[] regions = GetRegionDataByCountry(country);

            if (regions != null)
            {
                // Search the regions First by name, Second by Code
                IEnumerable<Region> found = regions.Where((Region re) =>
                {
                    // Find region case insensitive
                    return String.Compare(regionName, re.name, true) == 0;
                });

                if (found.Count() == 1)
                {
                    region = found.Single();
                }
                else if (found.Count() == 0)
                {
                    // Try and find by code
                    IEnumerable<Region> byCode = regions.Where((Region re) =>
                    {
                        // Find region case insensitive
                        return String.Compare(regionName, re.code, true) == 0;
                    });

                    if (byCode.Count() == 1)
                    {
                        region = byCode.Single();
                    }
                }
            }

            return region;
        }

        /// <summary>
        /// Ids are compared case-insensitively; zero or several matches give null.
        /// </summary>
        public Region GetRegionByRegionId(String country, String regionId)
        {
            TraceWriter.Write(String.Format("RegionHelper.GetRegionByRegionId({0}, {1})", country, regionId));

            Region region = null;

            Region[] regions = GetRegionDataByCountry(country);

            if (regions != null)
            {
                // Find region case insensitive
                IEnumerable<Region> found = regions.Where((Region re) =>
                {
                    return String.Compare(regionId, re.region_id, true) == 0;
                });

                if (found.Count() == 1)
                {
                    region = found.Single();
                }
            }

            return region;
        }

        /// <summary>
        /// A null country throws from Dictionary.ContainsKey. When the fetch returns null nothing
        /// is cached, so the next call for that country fetches again.
        /// </summary>
        private Region[] GetRegionDataByCountry(String country)
        {
            TraceWriter.Write(String.Format("RegionHelper.GetRegionByCountry({0})", country));

            Region[] regions = null;

            // Retrieve the first time then cache it
            if (_regionData.ContainsKey(country))
            {
                regions = _regionData[country];
            }
            else
            {
                Region[] regionData = GetRegionList(country);

                if (regionData != null)
                {
                    // Cache results
                    _regionData.Add(country, regionData);

                    regions = regionData;
                }
            }

            return regions;
        }

        /// <summary>
        /// Builds an error text naming the country code and passes it with the Region.List response
        /// to Helper.HandleResponse, whose result is returned as is.
        /// </summary>
        private Region[] GetRegionList(String countryCode)
        {
            String errorMessage = String.Format("RegionHelper.GetRegionList() - Region.List({0})",
                                                 countryCode);

            MagentoXmlRpcResponse<Region[]> data = Region.List(
                _url,
                _sessionId,
                new Object[] { countryCode });

            return Helper.HandleResponse<Region[]>(data, errorMessage);
        }
    }
}
