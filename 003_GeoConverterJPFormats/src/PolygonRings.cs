namespace GeoConverterJP.Formats;
