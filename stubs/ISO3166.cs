// Stand-in for the ISO3166 country list package, which no package registry serves. The list is
// built from .NET's own region data, one entry per ISO 3166 region the runtime knows.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ISO3166;

public class Country
{
    public string Name { get; init; } = "";
    public string TwoLetterCode { get; init; } = "";
    public string ThreeLetterCode { get; init; } = "";

    public static List<Country> List => CultureInfo.GetCultures(CultureTypes.SpecificCultures)
        .Select(culture => { try { return new RegionInfo(culture.Name); } catch { return null; } })
        .Where(region => region != null && region.TwoLetterISORegionName.Length == 2 && region.ThreeLetterISORegionName.Length == 3)
        .DistinctBy(region => region!.TwoLetterISORegionName)
        .Select(region => new Country { Name = region!.EnglishName, TwoLetterCode = region.TwoLetterISORegionName, ThreeLetterCode = region.ThreeLetterISORegionName })
        .OrderBy(country => country.Name)
        .ToList();
}
