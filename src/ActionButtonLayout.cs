/*
 * Immutable value holding the primary button's content, enabled flags, repair visibility and a top
 * margin.
 */
namespace PrireNex;

internal readonly record struct ActionButtonLayout(string PrimaryContent, bool RepairVisible, bool PrimaryEnabled, bool SecondaryActionsEnabled, double FullCheckTopMargin);
