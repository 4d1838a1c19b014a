/*
 * Pairs a ParameterCondition with a title computed once at construction by ParameterFilter.Title,
 * and ToString returns that title.
 */
using LorroFen.Core.Worksets;

namespace LorroFen.ViewModels.BIM.Worksets
{
    public sealed class ConditionOption
    {
        public ConditionOption(ParameterCondition condition)
        {
            Condition = condition;
            Title = ParameterFilter.Title(condition);
        }
        public ParameterCondition Condition { get; }
        public string Title { get; }
        public override string ToString() => Title;
    }
}
