/*
 * Carries a customer's credit figures, with Known saying whether the figures are real.
 */
namespace TelsaTia.PosUi.Controllers;

public sealed record CustomerCreditDto(decimal Available, decimal Balance, bool Known);
