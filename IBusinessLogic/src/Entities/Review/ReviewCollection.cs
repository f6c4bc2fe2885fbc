using System.Collections.Generic;
using System.Linq;

namespace IBusinessLogic.Entities.Review
{
    /// <summary>
    /// The fields a source (or its clips) is reviewed with before it is copied.
    /// </summary>
    public class ReviewCollection
    {
        public List<IReviewField> Fields { get; set; } = new List<IReviewField>();

        /// <summary>
        /// Shows the review even when no field needs input.
        /// </summary>
        public bool AlwaysShow { get; set; }

        public ReviewCollection DeepCopy()
        {
            return new ReviewCollection
            {
                Fields = Fields.Select(field => field.DeepCopy()).ToList(),
                AlwaysShow = AlwaysShow
            };
        }
    }
}
