/*
 * kernel32 的 WinExec 的替身（stand-in for kernel32's WinExec）：Mono 上没有 kernel32.dll。
 * 只把收到的命令行记录到环境变量 WINEXEC_LOG 指定的文件（没有时写到 stderr），并返回 33（成功）。
 * 由 Stubs.targets 编译成 libwinexec.so，Ax.dll.config 的 dllmap 让 Mono 找到它。
 */
#include <stdio.h>
#include <stdlib.h>

unsigned int WinExec(const char *cmdLine, unsigned int cmdShow)
{
	const char *logName = getenv("WINEXEC_LOG");
	FILE *log = logName ? fopen(logName, "a") : stderr;
	if (log == NULL)
		return 0;
	fprintf(log, "%s\n", cmdLine);
	if (log != stderr)
		fclose(log);
	return 33;
}
