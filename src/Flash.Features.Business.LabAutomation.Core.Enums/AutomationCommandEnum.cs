/*
 * Enumerates lab automation commands: book, release, open and close drawers, and run experiments.
 */
namespace Flash.Features.Business.LabAutomation.Core.Enums;

internal enum AutomationCommandEnum
{
    BOOK_DRAWER,
    RELEASE_DRAWER_BOOKING,
    OPEN_DRAWER,
    CLOSE_DRAWER,
    RUN_EXPERIMENT
}
