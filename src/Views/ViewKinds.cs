namespace Orchestratus.Views;

/// <summary>Вид подсветки текста.</summary>
public enum MarkKind { Search, SearchCurrent, Pinned }

/// <summary>Рамка панели: обычная, активная, последняя активная.</summary>
public enum PanelFrame { Idle, Active, Last }
