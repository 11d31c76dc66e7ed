/*
 * Data classes whose public properties match the catalog.json keys read and written with
 * JavaScriptSerializer. A Catalog holds categories, series and cross-references. A Series carries
 * its parameter definitions, rules, attachments and concrete variants.
 */
using System.Collections.Generic;

namespace Tortebex.Catalog.Core
{
    public class Catalog
    {
        public string schemaVersion { get; set; }
        public string catalogName { get; set; }
        public string catalogNameEn { get; set; }
        public string catalogVersion { get; set; }
        public string defaultLang { get; set; }
        public string genApi { get; set; }
        public List<string> langs { get; set; }
        public List<Category> categories { get; set; }
        public List<Series> series { get; set; }
        public List<CrossRefRow> crossRefs { get; set; }
    }

    public class Category
    {
        public string code { get; set; }
        public string nameZh { get; set; }
        public string nameEn { get; set; }
        public string keywords { get; set; }
        /// <summary>
        /// Holds series codes, not Series objects; they are matched against Series.code.
        /// </summary>
        public List<string> series { get; set; }
    }

    public class Series
    {
        public string code { get; set; }
        public string nameZh { get; set; }
        public string nameEn { get; set; }
        public string keywords { get; set; }
        /// <summary>"" 经典穷举 | "parametric" 参数化。空视为经典(向后兼容)。</summary>
        public string mode { get; set; }
        public string modelCodeTemplate { get; set; }
        public List<ParameterDef> parameters { get; set; }
        public List<Rule> rules { get; set; }
        public Naming naming { get; set; }
        public List<Attachment> attachments { get; set; }
        public List<Variant> variants { get; set; }
    }
}
