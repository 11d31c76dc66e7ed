/*
 * Plain data holders: three row classes made only of public get/set string properties with public
 * parameterless constructors, and a wrapper whose ToString turns a Series into a one-line label.
 * None of them holds logic beyond that label.
 */
using System;
using System.Data.OleDb;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Tortebex.Catalog.Core;
using WinForms = System.Windows.Forms;

namespace Tortebex.Catalog.App
{
    public class ParamRow {
        /// <summary>
        /// Values, Keywords and Display are single strings; nothing here splits or parses them.
        /// </summary>
        public string Code { get; set; } public string NameZh { get; set; } public string NameEn { get; set; }
        public string Unit { get; set; } public string Type { get; set; } public string Values { get; set; }
        public string Keywords { get; set; } public string Display { get; set; }
        public ParamRow() { }
    }
    public class RuleRow {
        public string CondParam { get; set; } public string CondOp { get; set; } public string CondValue { get; set; }
        public string ThenParam { get; set; } public string ThenOp { get; set; } public string ThenValues { get; set; }
        public RuleRow() { }
    }
    public class AttachmentRow {
        public string Kind { get; set; } public string Lang { get; set; } public string Source { get; set; } public string Model { get; set; }
        public AttachmentRow() { }
    }
    /// <summary>
    /// The label is the code, " - ", the Chinese name and the variant count, counting 0 when
    /// variants is null; code "AB" with 4 variants gives "AB - &lt;nameZh&gt; (4 变体)". Series has
    /// to be set before ToString is called, since it is read without a check.
    /// </summary>
    public class SeriesChoice { public Series Series; public override string ToString() { return Series.code + " - " + Series.nameZh + " (" + (Series.variants == null ? 0 : Series.variants.Count) + " 变体)"; } public SeriesChoice() { } }
}
