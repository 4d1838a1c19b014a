using System;
using System.Collections.Generic;

namespace LorroFen.Core.Nonmodelable
{
    /// <summary>Чистые факты модели для ядра расчёта: трубы, воздуховоды, изоляция.</summary>
    public sealed class NmModel
    {
        public List<NmPipe> Pipes { get; set; } = new List<NmPipe>();
        public List<NmDuct> Ducts { get; set; } = new List<NmDuct>();
        public List<NmInsulation> Insulations { get; set; } = new List<NmInsulation>();
    }

    /// <summary>Труба: размеры в мм, длина в м, значения параметров для исключений.</summary>
    public sealed class NmPipe
    {
        public string System { get; set; } = string.Empty;
        public double NominalDiameterMm { get; set; }
        public double OuterDiameterMm { get; set; }
        public double LengthM { get; set; }
        public bool Insulated { get; set; }
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Воздуховод: круглый — по диаметру, прямоугольный — по ширине и высоте.</summary>
    public sealed class NmDuct
    {
        public string System { get; set; } = string.Empty;
        public bool Round { get; set; }
        public double DiameterMm { get; set; }
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public double LengthM { get; set; }
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Изоляция: на трубе — длина и площадь по наружному диаметру, на воздуховоде — площадь.</summary>
    public sealed class NmInsulation
    {
        public string System { get; set; } = string.Empty;
        public bool OnDuct { get; set; }
        public bool OnFitting { get; set; }
        public string TypeName { get; set; } = string.Empty;
        public double ThicknessMm { get; set; }
        public double HostOuterDiameterMm { get; set; }
        public double AreaM2 { get; set; }
        public double LengthM { get; set; }
        /// <summary>Количество из параметра элемента, если задано.</summary>
        public double? Quantity { get; set; }
        public Dictionary<string, string> TypeValues { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
