using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.MEP
{
    /// <summary>
    /// EditableItem 클래스는 편집 가능한 패밀리명 항목을 나타냅니다.
    /// ObservableObject를 상속받아 WPF의 INotifyPropertyChanged를 구현하여
    /// UI 바인딩 시 값이 변경되면 자동으로 화면이 업데이트됩니다.
    /// </summary>
    public partial class EditableItem : ObservableObject
    {
        /// <summary>
        /// 패밀리명을 저장하는 속성
        /// </summary>
        [ObservableProperty]
        private string _value = "";
    }
}
