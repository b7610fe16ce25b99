/*
 * Drives a native completion-bar dialog. SetStage marks a percentage span, ReportProgressStage
 * maps a 0–1 fraction into it, and ReportProgress throttles the bar updates.
 */
using System;

namespace Bentley
{
    public unsafe class Progress
    {

        string m_fileName;
        guidialog* m_pProgess;
        double m_startTime;
        double m_lastTime;
        double m_lastUpdateTime;

        sbyte* m_pLastMessage;
        double m_stageStartPerc;
        double m_stageSizePerc;
        double m_lastPerc;

        public int ReportProgress(double percent)
        {
            // An update needs a rise of at least one point and more than 250 units of Module1.pe()
            // time. A skipped report leaves m_lastPerc unchanged.
            if ((percent - m_lastPerc) >= 1)
            {
                double thisTime = Module1.pe();
                if ((thisTime - m_lastUpdateTime) > 250)
                {
                    UpdateCompletionBar(m_pLastMessage, percent);
                    m_lastPerc = percent;
                    m_lastUpdateTime = thisTime;
                }
            }
            return 0;
        }

        private int UpdateCompletionBar(sbyte* pLastMessage, double percent)
        {
            if (null != m_pProgess)
            {
                Module1.mdlDialog_updateCompletionBar(m_pProgess, m_pLastMessage, (int)percent);
            }

            return 0;
        }


        public int ReportProgressStage(double percent)
        {
            if (percent <= 1)
            {
                // For example, SetStage(20, 60) gives start 20 and size 40, so 0.5 reports 40.
                // Fractions above 1 are ignored.
                return ReportProgress(m_stageSizePerc * percent + m_stageStartPerc);
            }
            else
            {
                return 0;
            }
        }

        public int SetStage(double startPerc, double sizePerc)
        {
            m_stageStartPerc = startPerc;
            m_stageSizePerc = sizePerc - startPerc;

            return 0;
        }
    }
}
