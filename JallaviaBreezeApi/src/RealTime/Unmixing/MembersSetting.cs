/*
 * Collects the end-member spectrum file choices, an analysis choice limited to quantification
 * models, and a wavelength range text for a host function. The constructor registers every
 * parameter with that function, so it must run before any other member is used. Validate,
 * EndMembers, Range and Analyse then read back the values the host has filled in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.RealTime.Unmixing;

public class MembersSetting
{
    /// <summary>
    /// Always ten slots. Slot 0 is named endMember1 and slot 9 endMember10.
    /// </summary>
    public FileParameter[] EndMembersParameter { get; } = new FileParameter[10];
    public TextParameter RangeParameter { get; }

    private readonly AnalyseParameter _analyseParameter;

    public MembersSetting(AbstractBreezeFunction function)
    {
        function.AddParameter(_analyseParameter = new AnalyseParameter("analyse",[Jallavia.Breeze.Api.Entry.Analyses.Analyse.ModelType.Quantification]));
        // Counts down from 10 to 1, so the function receives endMember10 first and endMember1
        // last, while each parameter still lands at array index i - 1.
        for (int i = EndMembersParameter.Length; i >= 1; i--)
        {
            function.AddParameter(EndMembersParameter[i - 1] = new FileParameter("endMember" + i, ""));
        }
        
        function.AddParameter(RangeParameter =new TextParameter("range", "460:980"));
    }

    public void Validate()
    {
        // Goes through EndMembers, so it passes when at least one of the ten slots has a file.
        if (!EndMembers().Any())
        {
            throw new Exception("No end member files are choosen");
        }
    }

    public int[] Range()
    {
        string str = RangeParameter.Text.Trim();
        // The trimmed text must split into exactly two parts. With the default "460:980" this
        // gives [460, 980], while "460" or "1:2:3" throws.
        string[] words = str.Split(":");
        if (words.Length != 2)
        {
            throw new Exception("Invalid range: " + str);
        }

        return [RtDataFormat.ToNumberInt(words[0]), RtDataFormat.ToNumberInt(words[1])];
    }

    public List<string> EndMembers()
    {
        List<string> files = new List<string>();
        // Slots whose file is null are skipped, and the rest keep slot order. Files set only in
        // slots 2 and 5 come back as a two-item list.
        foreach (FileParameter fileParameter in EndMembersParameter)
        {
            string file = fileParameter.GetFile();
            if (file != null)
            {
                files.Add(file);
            }
        }

        return files;
    }

    public Analyse Analyse()
    {
        return _analyseParameter.Analyse;
    }

    public interface IMembersInterface
    {
        ConstrainedSpectralUnmixerSetting GetSetting();
    }
}
