/*
 * Declares an internal enum with three named form values: Classic, Meguna and Heian.
 */
namespace GojoSatoruMod.Components
{
    internal enum SukunaFormKind
    {
        Classic,
        Meguna,
        Heian
    }
}
