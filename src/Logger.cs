using System;
using System.IO;
using UnityEngine;

public class Logger : MonoBehaviour
{
    private string logFilePath;

    void Awake()
    {
        // 로그 파일 경로 설정
        logFilePath = Path.Combine(Application.dataPath, "log.txt");

        // 이전 로그 파일 삭제
        if (File.Exists(logFilePath))
        {
            File.Delete(logFilePath);
        }

        // 로그 콜백 등록
        Application.logMessageReceived += HandleLog;
    }

    void OnDestroy()
    {
        // 로그 콜백 해제
        Application.logMessageReceived -= HandleLog;
    }

    void HandleLog(string logString, string stackTrace, LogType type)
    {
        string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{type}] {logString}";

        // 예외 발생 시 스택 트레이스 추가
        if (type == LogType.Exception || type == LogType.Error)
        {
            logEntry += $"\n{stackTrace}";
        }

        logEntry += "\n";

        // 로그 파일에 기록
        try
        {
            File.AppendAllText(logFilePath, logEntry);
        }
        catch (Exception e)
        {
            Debug.LogError("로그 파일 쓰기 실패: " + e.Message);
        }
    }
}
