/*
 * Enumerates three alert action choices, with no flags or explicit values.
 */
namespace WhatBeeped.Models;

public enum AlertActionType
{
    Banner,
    Focus,
    /// <summary>
    /// Both is its own value, 2, not Banner | Focus, which is 1.
    /// </summary>
    Both
}
