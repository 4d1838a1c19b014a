namespace LorroFen.Models.MEP
{
    /// <summary>
    /// Настройки команд «Разъединить», «Соединить», «Соединить и выровнять» и «Повернуть фитинг»;
    /// хранятся в %AppData%\LorroFen\network_tools.json.
    /// </summary>
    public class NetworkToolsSettings
    {
        /// <summary>Первым щелчком выбирается элемент, который остаётся на месте.</summary>
        public bool PickTargetFirst { get; set; } = true;

        /// <summary>Команда повторяется до Esc.</summary>
        public bool Repeat { get; set; } = true;

        /// <summary>«Соединить и выровнять» сливает две прямые одного типа и размера в один элемент.</summary>
        public bool MergeSameSize { get; set; } = true;

        /// <summary>Угол поворота фитинга, градусы; ноль не допускается.</summary>
        public double RotateAngleDeg { get; set; } = 45;
    }
}
