using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.MEP
{
    /// <summary>
    /// PriorityItem 클래스는 우선순위 항목을 나타냅니다.
    /// ObservableObject를 상속받아 WPF의 INotifyPropertyChanged를 구현하여
    /// UI 바인딩 시 값이 변경되면 자동으로 화면이 업데이트됩니다.
    /// </summary>
    public partial class PriorityItem : ObservableObject
    {
        /// <summary>
        /// 우선순위 값을 저장하는 속성
        /// </summary>
        [ObservableProperty]
        private string _value = "";
    }
}
