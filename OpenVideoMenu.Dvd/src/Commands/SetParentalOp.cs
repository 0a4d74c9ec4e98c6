/*
 * Sealed DvdOp record carrying an integer Level, stored without any range check.
 */
namespace OpenVideoMenu.Dvd.Commands;

public sealed record SetParentalOp(int Level) : DvdOp;
