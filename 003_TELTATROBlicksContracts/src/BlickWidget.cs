/*
 * Pairs a widget title with a component Type.
 */
namespace TELTATRO.Blicks.Contracts;

public record BlickWidget(string Title, Type ComponentType);
