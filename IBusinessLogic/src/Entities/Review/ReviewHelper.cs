using System.Collections.Generic;
using System.Linq;

namespace IBusinessLogic.Entities.Review
{
    public static class ReviewHelper
    {
        /// <summary>
        /// One entry per review field: the field's variable without its braces, e.g. "Source Name"
        /// for "{Source Name}", with the field's value as text. A null review gives null.
        /// </summary>
        public static Dictionary<string, string> ReviewCollectionToDictionary(ReviewCollection review)
        {
            if (review?.Fields == null)
            {
                return null;
            }

            var result = new Dictionary<string, string>();
            foreach (IReviewField field in review.Fields)
            {
                result[field.Variable.Trim('{', '}')] = field.ValueToString();
            }
            return result;
        }

        /// <summary>
        /// True when a field still needs the user's input.
        /// </summary>
        public static bool RequireInput(IEnumerable<IReviewField> fields)
        {
            return fields != null && fields.Any(field => field.InputRequired);
        }
    }
}
