using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AOLUtils
{
    // A tag of a data-conditioning run: its configuration (table Tags), its raw data (RawData\TagValues\<tag>.txt),
    // the rules that turn a raw value into the conditioned value of its TagCVTB, and the conditioned values it
    // collects for ConditionedData\<run>\ConditionedByTagNames\<tag>.txt.
    public class TagInSsd
    {
        public string Name = "", Description = "", DcsImsUnits = "", ManualInputValueString = "", CIMIODevice = "", CIMIOSource = "",
            CIMIOUnit = "", CIMIOFormat = "", TestValueChar = "", DataSource = "", OverrideValueString = "";
        public int TID, UnitType, SourceUnits, MeasDelay, SSTimeSpan, AveragePeriod, SSOutTID, Section, AvgOutTID, OverrideTag;
        public short TagType, ValueDataType, Scale, TestValueStatus, LLimitClampFlag, ULimitClampFlag, SSType, SSMethod, BadFlagFrozenVal, IfNotGood;
        public bool OutputToIMD, ValidationOption, TrendOn, IncludeForDCRun;
        public double ManualInputValue, LowerPlotScale, UpperPlotScale, TestValue, LowLimit, UpperLimit, SSTol, SSTrendTol, LightFilter, HeavyFilter, OverrideValue;

        const short TagTypeEnumFormula = (short)TagTypeEnum.Formula, TagType_DoNothing = (short)TagTypeEnum.DoNothing;
        // IfNotGood: what a value that is not good becomes (0: it stays bad)
        public const short IfNotGoodLastGood = 1, IfNotGoodOverrideValue = 2, IfNotGoodOverrideTag = 3, IfNotGoodManualValue = 4;

        List<TagRawDataPoint> m_lstRaw = new List<TagRawDataPoint>();
        List<Tuple<DateTime, DateTime>> m_lstExcludedRange = new List<Tuple<DateTime, DateTime>>();
        List<string> m_lstConditioned = new List<string>();
        int m_iPos = -1;
        TagRawDataPoint m_xRaw;
        bool m_bRawOnPlot, m_bTreatedAsDCSTag;
        double m_dLastGood = double.NaN;
        string m_sLastGood = "";

        TagCVTB CVTB => AppContentBase.m_dicTIDTagCVTB[TID.ToString()];
        bool IsString => ValueDataType == (short)eAOLValueType.eTypeString;

        // the output tags (average, steady state, section switch) get their values from the run, not from data
        bool? m_bIsOutputTag;
        bool IsOutputTag => m_bIsOutputTag ??= AppContentBase.m_dicTIDTagInSsd.Values.Any(x => x.AvgOutTID == TID || x.SSOutTID == TID)
            || AppContentBase.m_dicIDSection.Values.Any(x => x.SwitchTag == TID);

        // the tag's data are bad within the bad data slices that name it
        public string ProcessBadDataSlices(BadDataSlicesGroup theBadDataSlicesGroup, List<int> lstSliceID)
        {
            foreach (int iID in lstSliceID)
                if (theBadDataSlicesGroup.dicBadDataSlice.TryGetValue(iID.ToString(), out BadDataSlice x))
                    m_lstExcludedRange.Add(Tuple.Create(x.StartTime.GetDateTimeValue(), x.EndTime.GetDateTimeValue()));
            return "";
        }

        // the tag's data are excluded within the matches of its patterns
        public string ProcessMatches(PatternMatchsGroup thePatternMatchsGroup, List<Tuple<DateTime, DateTime>> lstStartEnd)
        {
            m_lstExcludedRange.AddRange(lstStartEnd.Where(t => t.Item1 <= t.Item2));
            return "";
        }

        public void SetTreatedAsDCSTag()
        {
            m_bTreatedAsDCSTag = TagType != TagTypeEnumFormula && (CIMIODevice.Trim() != "" || (DataSource.Trim() != "" && !DataSource.Trim().Equals("None", StringComparison.OrdinalIgnoreCase)));
        }

        public string ReadRawDataFromFile()
        {
            m_lstRaw = new List<TagRawDataPoint>();
            string sFileName = Name;
            string sRet = FileNames.HandleSpecialChaInFileName(ref sFileName);
            if (sRet != "") return sRet;
            string sPathName = Path.Combine(AppContentBase.ProjectTopDir, "RawData", "TagValues", sFileName + ".txt");
            if (!File.Exists(sPathName)) return "";
            return TagRawData.GetRawDataFromFile(sPathName, IsString ? (TagDataType)eAOLValueType.eTypeString : TagDataType.Float, ref m_lstRaw);
        }

        // From Excel datasets (one on-plot point per dataset end time) the run starts at dataset idxStart; else at the start
        public void InitializeCurrentPosition(bool bFromExcel, int idxStart)
        {
            if (bFromExcel) m_lstRaw = m_lstRaw.Where(p => p.OnPlot).ToList();
            m_iPos = bFromExcel ? Math.Min(idxStart, m_lstRaw.Count) - 1 : -1;
            m_xRaw = null;
            m_lstConditioned.Clear();
        }

        // the raw point in force at the snapshot (less the measurement delay): the last one at or before it,
        // as long as the data reach that time
        public string GetARawDataPoint(DateTime dtSnapshot)
        {
            DateTime dt = dtSnapshot.AddMinutes(-MeasDelay);
            while (m_iPos + 1 < m_lstRaw.Count && m_lstRaw[m_iPos + 1].TimeStamp <= dt) m_iPos++;
            m_xRaw = m_iPos >= 0 && (m_iPos + 1 < m_lstRaw.Count || dt - m_lstRaw[m_iPos].TimeStamp < TimeSpan.FromMinutes(1)) ? m_lstRaw[m_iPos] : null;
            m_bRawOnPlot = m_xRaw != null && m_xRaw.OnPlot && m_xRaw.TimeStamp.RegularTimestamp() == dt.RegularTimestamp();
            if (m_xRaw != null && m_lstExcludedRange.Any(r => r.Item1 <= dt && dt <= r.Item2))
                m_xRaw = new TagRawDataPoint { TimeStamp = m_xRaw.TimeStamp, OnPlot = m_xRaw.OnPlot, Qual = "B", TheValue = m_xRaw.TheValue, ValueString = m_xRaw.ValueString };
            return "";
        }

        // raw value (formula tags: the computed value) -> limits -> IfNotGood -> the tag's TagCVTB
        public string ApplyOverrideToCalculateConditionedValue(bool bKeepLastGood)
        {
            TagCVTB x = CVTB;
            if (TagType != TagTypeEnumFormula)
            {
                x.Value = m_xRaw != null ? m_xRaw.TheValue : 0;
                x.ValueString = m_xRaw != null ? m_xRaw.ValueString : "";
                x.ValQual = m_xRaw != null ? QualUtils.QualC2Int(m_xRaw.Qual) : QualUtils.QualBad;
            }
            if (!IsString && x.ValQual != QualUtils.QualBad && UpperLimit > LowLimit)
            {
                if (x.Value < LowLimit) { x.ValQual = LLimitClampFlag != 0 ? QualUtils.QualSuspect : QualUtils.QualBad; if (LLimitClampFlag != 0) x.Value = LowLimit; }
                else if (x.Value > UpperLimit) { x.ValQual = ULimitClampFlag != 0 ? QualUtils.QualSuspect : QualUtils.QualBad; if (ULimitClampFlag != 0) x.Value = UpperLimit; }
            }
            if (bKeepLastGood && x.ValQual == QualUtils.QualGood)
            {
                m_dLastGood = x.Value;
                m_sLastGood = x.ValueString;
            }
            ApplyIfNotGood(x);
            x.OnPlot = m_bRawOnPlot && x.ValQual != QualUtils.QualBad;
            return "";
        }

        void ApplyIfNotGood(TagCVTB x)
        {
            if (QualUtils.IsUsable(x.ValQual)) return;
            switch (IfNotGood)
            {
                case IfNotGoodLastGood:
                    if (double.IsNaN(m_dLastGood)) return;
                    x.Value = m_dLastGood; x.ValueString = m_sLastGood; x.ValQual = QualUtils.QualSuspect;
                    break;
                case IfNotGoodOverrideValue:
                    x.Value = OverrideValue; x.ValueString = OverrideValueString; x.ValQual = QualUtils.QualSuspect;
                    break;
                case IfNotGoodOverrideTag:
                    if (!AppContentBase.m_dicTIDTagCVTB.TryGetValue(OverrideTag.ToString(), out TagCVTB y) || y == x) return;
                    x.Value = y.Value; x.ValueString = y.ValueString; x.ValQual = y.ValQual == QualUtils.QualBad ? QualUtils.QualBad : QualUtils.QualSuspect;
                    break;
                case IfNotGoodManualValue:
                    x.Value = ManualInputValue; x.ValueString = ManualInputValueString; x.ValQual = QualUtils.QualSuspect;
                    break;
            }
        }

        // an average or steady-state output whose value came out not good follows the tag's IfNotGood rule
        public string ApplyOverrideForAverageRelatedTags()
        {
            if (IsOutputTag) ApplyIfNotGood(CVTB);
            return "";
        }

        // a tag that is not instrumented (no DCS source, no raw data, not computed) takes the value of its override
        // tag or else its manual input value
        public string SetValueSourceForModelRun()
        {
            if (m_bTreatedAsDCSTag || m_lstRaw.Count > 0 || TagType == TagTypeEnumFormula || TagType == TagType_DoNothing || IsOutputTag) return "";
            TagCVTB x = CVTB;
            if (OverrideTag > 0 && OverrideTag != TID && AppContentBase.m_dicTIDTagCVTB.TryGetValue(OverrideTag.ToString(), out TagCVTB y))
            {
                x.Value = y.Value; x.ValueString = y.ValueString; x.ValQual = y.ValQual;
            }
            else
            {
                x.Value = ManualInputValue; x.ValueString = ManualInputValueString; x.ValQual = QualUtils.QualGood;
            }
            return "";
        }

        // the value a model run would take (the average for averaged tags) must be usable
        public string CheckQualityToRun(out bool bChecked, out string sErrNote)
        {
            TagCVTB x = CVTB;
            short iQual = AveragePeriod > 0 ? x.AvgQual : x.ValQual;
            bChecked = !IncludeForDCRun || QualUtils.IsUsable(iQual);
            sErrNote = bChecked ? "" : Name + ": " + QualUtils.QualInt2C(iQual);
            return "";
        }

        public string AddAConditionedDataPoint(DateTime dtSnapshot, TagCVTB x)
        {
            string sValue = IsString ? (x.ValueString ?? "").Replace(";", ",") : (AveragePeriod > 0 ? x.Average : x.Value).ToString("R", AOLConstants.Culture_enUS);
            m_lstConditioned.Add(string.Join(AOLConstants.StringSemicolon, dtSnapshot.ToString(CultureInfo.InvariantCulture), sValue,
                QualUtils.QualInt2C(AveragePeriod > 0 ? x.AvgQual : x.ValQual), x.SSDQual));
            return "";
        }

        // ConditionedByTagNames\<tag>.txt: tag name, description, units, tag type, heading, then one line per dataset
        public string ConditionedDataToFile(string sDCRName)
        {
            string sFileName = Name;
            string sRet = FileNames.HandleSpecialChaInFileName(ref sFileName);
            if (sRet != "") return sRet;
            List<string> lst = new List<string> { Name, Description, DcsImsUnits, TagType.ToString(), "TimeStamp;Value;Quality;SSDQuality" };
            lst.AddRange(m_lstConditioned);
            return FileFolderUtils.PutFileContent(Path.Combine(AppContentBase.ProjectPath, "ConditionedData", sDCRName, "ConditionedByTagNames", sFileName + ".txt"),
                string.Join("\r\n", lst));
        }
    }
}
