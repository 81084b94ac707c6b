/*
 * Signature for a callback that computes a field value from a user id and an item.
 */
using Lanralin.Core;

namespace Lanralin.Core.FastCalc
{
    public delegate object FieldValueCalculator(string userId, Item item);
}
