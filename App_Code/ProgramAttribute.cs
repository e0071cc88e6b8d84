/*
 * Tags a page class with its program id, which ProjBasePage.Ap_ProgramId reads through reflection.
 */
using System;

/// <summary>
/// 程式代號
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ProgramAttribute : Attribute
{
    public string ProgramId;

    public ProgramAttribute(string programId)
    {
        ProgramId = programId;
    }
}
