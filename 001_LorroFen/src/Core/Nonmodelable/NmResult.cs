using System.Collections.Generic;

namespace LorroFen.Core.Nonmodelable
{
    /// <summary>
    /// 비모델 자재 산출 결과의 1행.
    /// <c>Raw</c>는 산출된 원 수량, <c>Quantity</c>는 최종 수량이다.
    /// </summary>
    public sealed class NmResult
    {
        /// <summary>
        /// Strings start empty rather than null, so rows can be grouped by TypeId and System
        /// without null checks unless a caller assigns null.
        /// </summary>
        public string TypeId { get; set; } = string.Empty;
        public string System { get; set; } = string.Empty;
        public double Raw { get; set; }
        public double Quantity { get; set; }
        public string PackNote { get; set; } = string.Empty;
    }

    /// <summary>비모델 자재 산출 중 경고/진단 항목.</summary>
    public sealed class NmProblem
    {
        public string TypeId { get; set; } = string.Empty;
        public string System { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>비모델 자재 산출 결과 묶음인 <see cref="NmResult"/>, <see cref="NmProblem"/> 목록.</summary>
    public sealed class NmCalculation
    {
        /// <summary>
        /// Both lists are get-only and created empty, so callers add rows instead of replacing
        /// them, and a calculation with no output still exposes two non-null lists.
        /// </summary>
        public List<NmResult> Results { get; } = new List<NmResult>();
        public List<NmProblem> Problems { get; } = new List<NmProblem>();
    }

    /// <summary>산출에 반영되지 않은 미적용 항목.</summary>
    public sealed class NmUncovered
    {
        public string TypeName { get; set; } = string.Empty;
        public bool OnDuct { get; set; }
        public double LengthM { get; set; }
        public double AreaM2 { get; set; }
    }
}
