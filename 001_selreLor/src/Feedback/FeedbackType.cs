/*
 * Categories that a feedback entry can be filed under.
 */
namespace selreLor.Feedback
{
    internal enum FeedbackType
    {
        Bug,
        FeatureRequest,
        Other
    }
}
