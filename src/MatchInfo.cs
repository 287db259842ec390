namespace DateChanger
{
    /// <summary>
    /// [찾기] 가 찾은 매치 한 건. 선택 다이얼로그에서 Selected 로 골라 변경 단계에 넘긴다.
    /// </summary>
    public class MatchInfo
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string Handle { get; set; }
        public string EntityType { get; set; }
        public string BlockName { get; set; }
        public string Layer { get; set; }
        public string CurrentText { get; set; }
        public string ProposedText { get; set; }
        public string MatchedRuleOld { get; set; }
        public string MatchedRuleNew { get; set; }
        public bool IsOpenDoc { get; set; }
        // 표 셀이 아닌 매치는 -1 (ApplyMatchesToZwcadEntity 가 음수를 "셀 아님" 으로 읽음)
        public int TableRow { get; set; } = -1;
        public int TableCol { get; set; } = -1;
        public bool Selected { get; set; }
    }
}
