/*
 * Declares enumerations for node location, node type, notifying state, label type and position in
 * a cascading group.
 */
namespace IBusinessLogic.Entities.Nodes
{
    public enum NodeLocation
    {
        UNUSED,
        SOURCES,
        DESTINATIONS,
        TransferReview
    }

    public enum NodeType
    {
        ROOT,
        FILE,
        FOLDER,
        /// <summary>
        /// The collection values separate selections of several files, several folders or a mix.
        /// </summary>
        FILECOLLECTION,
        FOLDERCOLLECTION,
        MIXEDCOLLECTION
    }

    public enum NodeNotifyingState
    {
        NONE,
        COMPLETED,
        WARNINGS,
        FAILED
    }

    public enum LabelType
    {
        STANDARD,
        AUTO,
        CUSTOM
    }

    public enum CascadingGroupPosition
    {
        /// <summary>
        /// TOP has the value zero, so it is the default of this enum and not NONE.
        /// </summary>
        TOP,
        MIDDLE,
        BOTTOM,
        NONE
    }
}
