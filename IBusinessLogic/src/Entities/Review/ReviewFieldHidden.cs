namespace IBusinessLogic.Entities.Review
{
    /// <summary>
    /// A text the preset fills in without showing it to the user.
    /// </summary>
    public class ReviewFieldHidden : ReviewFieldString
    {
    }
}
