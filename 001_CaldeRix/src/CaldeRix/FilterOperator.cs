/*
 * Names filter comparisons: equality, ordering, pattern match, set membership and null tests.
 */
namespace CaldeRix
{
    public enum FilterOperator
    {
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        Like,
        NotLike,
        In,
        NotIn,
        IsNull,
        IsNotNull
    }
}
