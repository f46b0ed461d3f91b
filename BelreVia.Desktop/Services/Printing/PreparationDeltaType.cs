/*
 * Kinds of change that a preparation delta can report, ranging from a new item to an order note
 * change.
 */
using System;
using BelreVia.Application.Contracts.Api;

namespace BelreVia.Desktop.Services.Printing;

public enum PreparationDeltaType
{
    New,
    Add,
    Void,
    QuantityChange,
    NoteModifierChange,
    OrderNoteChange
}
