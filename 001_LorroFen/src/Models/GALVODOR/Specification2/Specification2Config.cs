using System.Collections.Generic;
using System.Collections.ObjectModel;
using LorroFen.Models.GALVODOR.Specification;

namespace LorroFen.Models.GALVODOR.Specification2
{
    /// <summary>
    /// Settings of the second specification command, stored as JSON (specification2.json and the
    /// project's ConfigData). The property names are the ones Spec2Migration reads.
    /// </summary>
    public class Specification2Config
    {
        public string TargetNameParam { get; set; } = "ADSK_Наименование";
        public string TargetQuantityParam { get; set; } = "ADSK_Количество";
        public bool ProcessPipes { get; set; } = true;
        public bool ProcessDucts { get; set; } = true;
        public bool ProcessDuctFittings { get; set; } = true;
        public bool ProcessPipeFittings { get; set; } = true;
        public bool ProcessPipeInsulation { get; set; } = true;
        public bool ProcessDuctInsulation { get; set; } = true;
        public Pipe2Settings PipeSettings { get; set; } = new Pipe2Settings();
        public Duct2Settings DuctSettings { get; set; } = new Duct2Settings();
        public DuctFitting2Settings DuctFittingSettings { get; set; } = new DuctFitting2Settings();
        public PipeInsulation2Settings PipeInsulationSettings { get; set; } = new PipeInsulation2Settings();
        public DuctInsulation2Settings DuctInsulationSettings { get; set; } = new DuctInsulation2Settings();
    }

    /// <summary>Naming formulas keyed by «Трубы: &lt;система&gt;» and one quantity formula.</summary>
    public class Pipe2Settings
    {
        public Dictionary<string, ObservableCollection<Spec2NamingEntry>> NamingFormulas { get; set; } = new Dictionary<string, ObservableCollection<Spec2NamingEntry>>();
        public ObservableCollection<Spec2QtyEntry> QuantityFormula { get; set; } = new ObservableCollection<Spec2QtyEntry>();
    }

    /// <summary>Duct formulas keyed by «Воздуховоды: &lt;система&gt;» and the wall thickness tables.</summary>
    public class Duct2Settings
    {
        public Dictionary<string, ObservableCollection<Spec2NamingEntry>> NamingFormulas { get; set; } = new Dictionary<string, ObservableCollection<Spec2NamingEntry>>();
        public ObservableCollection<Spec2QtyEntry> QuantityFormula { get; set; } = new ObservableCollection<Spec2QtyEntry>();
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
    }

    /// <summary>What a duct fitting's name gets beyond comments, size and angle.</summary>
    public class DuctFitting2Settings
    {
        public List<double> StandardAngles { get; set; } = new List<double>();
        public bool AddWallThickness { get; set; }
        public bool AddAirtightnessClass { get; set; }
    }

    /// <summary>
    /// Pipe insulation: the mark picks mat, roll or (otherwise) tube, each with its own formula;
    /// the K factors scale a fitting by its part type.
    /// </summary>
    public class PipeInsulation2Settings
    {
        public string MarkParam { get; set; } = string.Empty;
        public List<string> MatKeywords { get; set; } = new List<string>();
        public List<string> RollKeywords { get; set; } = new List<string>();
        public List<Spec2NamingEntry> TubeNamingFormula { get; set; } = new List<Spec2NamingEntry>();
        public List<Spec2NamingEntry> MatNamingFormula { get; set; } = new List<Spec2NamingEntry>();
        public List<Spec2NamingEntry> RollNamingFormula { get; set; } = new List<Spec2NamingEntry>();
        public double Rounding { get; set; } = 0.01;
        public double ElbowK { get; set; } = 1.0;
        public double TeeK { get; set; } = 1.0;
        public double CrossK { get; set; } = 1.0;
        public double TransitionK { get; set; } = 1.0;
        public double CapFlangeK { get; set; } = 1.0;
        public double OthersK { get; set; } = 1.0;
    }

    /// <summary>Duct insulation: the name comes from NameParam plus the thickness.</summary>
    public class DuctInsulation2Settings
    {
        public string NameParam { get; set; } = "Комментарии к типоразмеру";
        public double Rounding { get; set; } = 0.01;
        public double ElbowK { get; set; } = 1.0;
        public double TeeK { get; set; } = 1.0;
        public double CrossK { get; set; } = 1.0;
        public double TransitionK { get; set; } = 1.0;
        public double OthersK { get; set; } = 1.0;
    }

    /// <summary>One block of a naming formula: Prefix + value + Suffix, dropped when the value is empty.</summary>
    public class Spec2NamingEntry
    {
        public string ParamName { get; set; } = string.Empty;
        public string Prefix { get; set; } = string.Empty;
        public string Suffix { get; set; } = string.Empty;
    }

    /// <summary>One term of a quantity formula; the last term's Rounding rounds the sum.</summary>
    public class Spec2QtyEntry
    {
        public string ParamName { get; set; } = string.Empty;
        public string UnitTypeId { get; set; } = string.Empty;
        public double? Factor { get; set; }
        public double Rounding { get; set; } = 0.01;
    }
}
