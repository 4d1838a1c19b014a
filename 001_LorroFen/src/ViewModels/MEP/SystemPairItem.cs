using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.MEP
{
    /// <summary>
    /// SystemPairItem 클래스는 공급 시스템과 환기 시스템 간의 쌍을 나타냅니다.
    /// ObservableObject를 상속받아 INotifyPropertyChanged를 구현하여 UI 바인딩을 지원합니다.
    /// </summary>
    public partial class SystemPairItem : ObservableObject
    {
        /// <summary>
        /// 공급 시스템 이름
        /// </summary>
        [ObservableProperty]
        private string _supply = "";

        /// <summary>
        /// 환기 시스템 이름
        /// </summary>
        [ObservableProperty]
        private string _return = "";
    }
}
