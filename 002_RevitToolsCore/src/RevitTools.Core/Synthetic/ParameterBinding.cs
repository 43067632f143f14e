namespace RevitTools.Core.Synthetic;

/// <summary>Where a planned project parameter is bound: to sheets, or to title block instances or types.</summary>
public enum ParameterBinding { Sheet, TitleBlockInstance, TitleBlockType }
