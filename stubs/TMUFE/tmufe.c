/* Stands in for the native URL-filter engine library (TMUFE) that sCloudProcessor initialises at
 * start and releases at exit. It keeps the engine's init count: init succeeds (0) and counts up,
 * uninit counts down and fails (-1) when the engine was not initialised. */
static int g_initCount = 0;

int TmUfeInit(void)
{
    ++g_initCount;
    return 0;
}

int TmUfeUninit(void)
{
    if (g_initCount <= 0)
        return -1;
    --g_initCount;
    return 0;
}
