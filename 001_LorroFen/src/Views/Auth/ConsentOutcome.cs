namespace LorroFen.Views.Auth
{
    /// <summary>
    /// Итог окна согласия. None — окно закрыто без кнопки; для проверки лицензии это отказ.
    /// </summary>
    public enum ConsentOutcome
    {
        None,
        Accepted,
        Declined,
    }
}
