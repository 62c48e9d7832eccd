/*
 * Stand-in for the NI-DAQmx driver (nicaiu.dll) of the NI-6501 USB digital I/O device, which test
 * machines lack. It exports only the seven functions that Ni6501StartSignalWatcher imports.
 * The level of every input line is the first character of the file named by the environment
 * variable NIDAQMX_STUB_LINE_FILE ('1' high, '0' low), read at each call, so a test can press and
 * release the start button. Channels are checked as an NI-6501 has them: DevN/port0..2/line0..7.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_CHANNEL (-200170)
#define ERROR_INVALID_TASK (-200088)
#define ERROR_READ (-200284)

typedef struct
{
    int hasChannel;
    int running;
} StubTask;

static char lastError[512];

static int fail(int code, const char *text, const char *detail)
{
    snprintf(lastError, sizeof lastError, "%s %s (status %d)", text, detail, code);
    return code;
}

int DAQmxCreateTask(const char *taskName, void **taskHandle)
{
    (void)taskName;
    *taskHandle = calloc(1, sizeof(StubTask));
    return 0;
}

int DAQmxCreateDIChan(void *taskHandle, const char *lines, const char *nameToAssignToLines, int lineGrouping)
{
    (void)nameToAssignToLines;
    (void)lineGrouping;
    unsigned device, port, line;
    char rest;
    if (taskHandle == NULL)
    {
        return fail(ERROR_INVALID_TASK, "Task specified is invalid.", "");
    }

    if (sscanf(lines, "Dev%u/port%u/line%u%c", &device, &port, &line, &rest) != 3 || port > 2 || line > 7)
    {
        return fail(ERROR_INVALID_CHANNEL, "Physical channel specified does not exist on this device. Channel:", lines);
    }

    ((StubTask *)taskHandle)->hasChannel = 1;
    return 0;
}

int DAQmxStartTask(void *taskHandle)
{
    if (taskHandle == NULL || !((StubTask *)taskHandle)->hasChannel)
    {
        return fail(ERROR_INVALID_TASK, "Task has no channels or is invalid.", "");
    }

    ((StubTask *)taskHandle)->running = 1;
    return 0;
}

int DAQmxReadDigitalLines(void *taskHandle, int numSampsPerChan, double timeout, int fillMode,
    unsigned char readArray[], unsigned int arraySizeInBytes, int *sampsPerChanRead, int *numBytesPerSamp,
    void *reserved)
{
    (void)timeout;
    (void)fillMode;
    (void)reserved;
    if (taskHandle == NULL || !((StubTask *)taskHandle)->running)
    {
        return fail(ERROR_INVALID_TASK, "Task is not running.", "");
    }

    const char *path = getenv("NIDAQMX_STUB_LINE_FILE");
    FILE *file = path == NULL ? NULL : fopen(path, "r");
    if (file == NULL)
    {
        return fail(ERROR_READ, "Line level file could not be read:", path == NULL ? "(NIDAQMX_STUB_LINE_FILE not set)" : path);
    }

    int level = fgetc(file);
    fclose(file);
    unsigned int count = numSampsPerChan < (int)arraySizeInBytes ? (unsigned int)numSampsPerChan : arraySizeInBytes;
    memset(readArray, level == '1' ? 1 : 0, count);
    *sampsPerChanRead = (int)count;
    *numBytesPerSamp = 1;
    return 0;
}

int DAQmxStopTask(void *taskHandle)
{
    if (taskHandle != NULL)
    {
        ((StubTask *)taskHandle)->running = 0;
    }

    return 0;
}

int DAQmxClearTask(void *taskHandle)
{
    free(taskHandle);
    return 0;
}

int DAQmxGetExtendedErrorInfo(char errorString[], unsigned int bufferSize)
{
    if (bufferSize > 0)
    {
        snprintf(errorString, bufferSize, "%s", lastError);
    }

    return 0;
}
