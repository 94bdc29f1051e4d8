/// <summary>
/// Text for a pop-up view: a title, badge, body and two button labels.
/// </summary>
public struct PopViewContent
{
    public string Title;
    public string Badge;
    public string Body;
    public string ConfirmText;
    public string CancelText;
}
