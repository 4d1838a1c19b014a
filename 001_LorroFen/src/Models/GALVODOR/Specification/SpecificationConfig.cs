using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LorroFen.Models.GALVODOR.Specification
{
    /// <summary>
    /// Settings of the first specification command, stored as JSON (SpecificationConfig.json,
    /// SpecificationConfigDefaults.json and the project's ConfigData). A new object holds the
    /// defaults the service writes on the first run.
    /// </summary>
    public class SpecificationConfig
    {
        public string TargetNameParam { get; set; } = "ADSK_Наименование";
        public string TargetQuantityParam { get; set; } = "ADSK_Количество";
        public PipeSpecSettings PipeSettings { get; set; } = new PipeSpecSettings();
        public DuctSpecSettings DuctSettings { get; set; } = new DuctSpecSettings();
        public PipeInsulationSpecSettings PipeInsulationSettings { get; set; } = new PipeInsulationSpecSettings();
    }

    /// <summary>
    /// Naming formulas keyed by «Трубы: &lt;тип&gt;» and one quantity formula for all pipes. The
    /// default formulas are templates copied into a type's list when that list is empty.
    /// </summary>
    public class PipeSpecSettings
    {
        public Dictionary<string, ObservableCollection<NamingFormulaEntry>> NamingFormulas { get; set; } = new Dictionary<string, ObservableCollection<NamingFormulaEntry>>();
        public ObservableCollection<QuantityFormulaEntry> QuantityFormula { get; set; } = new ObservableCollection<QuantityFormulaEntry>();
        public List<NamingFormulaEntry> DefaultNamingFormula { get; set; } = new List<NamingFormulaEntry>();
        /// <summary>Template for types whose name holds «Днар х Стенка».</summary>
        public List<NamingFormulaEntry> DefaultNamingFormula_Dnar { get; set; } = new List<NamingFormulaEntry>();
        /// <summary>Template for types whose name holds «Ду х Стенка».</summary>
        public List<NamingFormulaEntry> DefaultNamingFormula_Du { get; set; } = new List<NamingFormulaEntry>();
    }

    /// <summary>
    /// Duct naming and quantity formulas, plus the wall thickness tables that a smoke or fire
    /// keyword switches to the special tables.
    /// </summary>
    public class DuctSpecSettings
    {
        public Dictionary<string, ObservableCollection<NamingFormulaEntry>> NamingFormulas { get; set; } = new Dictionary<string, ObservableCollection<NamingFormulaEntry>>();
        public ObservableCollection<QuantityFormulaEntry> QuantityFormula { get; set; } = new ObservableCollection<QuantityFormulaEntry>();
        public List<NamingFormulaEntry> DefaultNamingFormula { get; set; } = new List<NamingFormulaEntry>();
        public List<NamingFormulaEntry> DefaultNamingFormula_Round { get; set; } = new List<NamingFormulaEntry>();
        public List<NamingFormulaEntry> DefaultNamingFormula_Rect { get; set; } = new List<NamingFormulaEntry>();
        public List<NamingFormulaEntry> DefaultNamingFormula_Plastic { get; set; } = new List<NamingFormulaEntry>();
        public string SystemNameParam { get; set; } = string.Empty;
        public string InsulationTypeParam { get; set; } = string.Empty;
        public List<string> SmokeKeywords { get; set; } = new List<string> { "Д", "Дымоудаление" };
        public List<string> FireKeywords { get; set; } = new List<string> { "Огнезащита", "Wired" };
        public List<ThicknessEntry> TableRoundSmoke { get; set; } = new List<ThicknessEntry>();
        public List<ThicknessEntry> TableRoundStd { get; set; } = new List<ThicknessEntry>();
        public List<ThicknessEntry> TableRectSmoke { get; set; } = new List<ThicknessEntry>();
        public List<ThicknessEntry> TableRectStd { get; set; } = new List<ThicknessEntry>();
        public bool AddAirtightnessClass { get; set; }
        public string AirtightnessText { get; set; } = string.Empty;
        public List<double> StandardAngles { get; set; } = new List<double>();
    }

    /// <summary>One row of a thickness table: sizes up to MaxSize (mm) take Thickness (mm).</summary>
    public class ThicknessEntry
    {
        public double MaxSize { get; set; }
        public double Thickness { get; set; }
    }

    /// <summary>
    /// Pipe insulation: the mark decides tube (length) or sheet (area); the K factors scale a
    /// fitting by its part type.
    /// </summary>
    public class PipeInsulationSpecSettings
    {
        public string MarkParam { get; set; } = string.Empty;
        public string NameParam { get; set; } = string.Empty;
        public List<string> TubeKeywords { get; set; } = new List<string>();
        public double ElbowK { get; set; } = 1.0;
        public double TeeK { get; set; } = 1.0;
        public double CrossK { get; set; } = 1.0;
        public double TransitionK { get; set; } = 1.0;
        public double CapFlangeK { get; set; } = 1.0;
        public double OthersK { get; set; } = 1.0;
    }
}
