namespace ClassroomCrossApp.Dto
{
    public class ResultDto
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Deserialized as a JsonElement; ToString gives its raw JSON.
        /// </summary>
        public object? ReturnData { get; set; }
    }

    public class ResultDtoV2
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public object? Data { get; set; }
    }
}
