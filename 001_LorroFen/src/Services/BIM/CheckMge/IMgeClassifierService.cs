/*
 * Contract for loading the MGE classifier entries and the parameter lists of each discipline.
 */
using System.Collections.Generic;
using LorroFen.Models.BIM.CheckMge;

namespace LorroFen.Services.BIM.CheckMge
{
    public interface IMgeClassifierService
    {
        List<MgeClassifierEntry> LoadClassifier();
        List<DisciplineParameters> LoadDisciplineParams();
    }
}
