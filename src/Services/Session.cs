namespace NorlaTro.Services
{
    /// <summary>一条识别历史：前端保存的任务标题和识别出的文字</summary>
    public class Session
    {
        public string Id { get; set; }
        public string Title { get; set; }
        /// <summary>最后更新时间（Unix 毫秒）</summary>
        public long UpdatedAt { get; set; }
        public string Text { get; set; }
    }
}
