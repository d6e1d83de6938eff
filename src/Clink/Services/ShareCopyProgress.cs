namespace Clink.Services;

/// <summary>Progress of a <c>share</c>'s copy: its stage, the fraction done, and the fit plan when known.</summary>
internal sealed record ShareCopyProgress(ShareCopyStage Stage, double Fraction, ShareFitPlan? Plan);
