// Stand-in for the OCT device's native SpectralRadar.dll: the one table of probes and objectives.
#include <string.h>

#ifdef _WIN32
#define SR_API __declspec(dllexport)
#else
#define SR_API
#endif

typedef struct
{
    const char* name;
    const char* display;
} ProbeDef;

// property[]: scan range X, scan range Y, focal length, optical path length, all in mm.
typedef struct
{
    const char* name;
    const char* display;
    const char* probe;
    int property[4];
} ObjectiveDef;

static const ProbeDef probes[] =
{
    { "Standard_OCTG", "Standard probe (OCTG)" },
    { "Handheld_OCTH", "Handheld probe (OCTH)" }
};

static const ObjectiveDef objectives[] =
{
    { "LSM03_V1", "\"LK3/LSM03(-BB) V1\"", "Standard_OCTG", { 10, 10, 36, 94 } },
    { "LSM04_V1", "\"LK4/LSM04(-BB) V1\"", "Standard_OCTG", { 16, 16, 54, 126 } },
    { "LK20_V1", "\"OCTH-LK20(-BB) V1\"", "Handheld_OCTH", { 6, 6, 20, 48 } }
};

#define COUNT(table) ((int)(sizeof(table) / sizeof(table[0])))

// Copies src ("" when NULL) into dst, cut to length - 1 characters.
static void copy(char* dst, int length, const char* src)
{
    if (dst != NULL && length > 0)
    {
        strncpy(dst, src != NULL ? src : "", (size_t)(length - 1));
        dst[length - 1] = '\0';
    }
}

static int same(const char* a, const char* b)
{
    return a != NULL && b != NULL && strcmp(a, b) == 0;
}

// The index-th objective for probe or, when probe is NULL, the one named name; NULL if none.
static const ObjectiveDef* findObjective(int index, const char* probe, const char* name)
{
    int i;
    for (i = 0; i < COUNT(objectives); i++)
    {
        if ((probe != NULL ? same(objectives[i].probe, probe) : same(objectives[i].name, name)) && index-- == 0)
        {
            return &objectives[i];
        }
    }
    return NULL;
}

SR_API int getNumberOfAvailableProbes(void)
{
    return COUNT(probes);
}

SR_API void getAvailableProbe(int index, char* name, int length)
{
    copy(name, length, index >= 0 && index < COUNT(probes) ? probes[index].name : NULL);
}

SR_API void getProbeDisplayName(const char* probe, char* name, int length)
{
    int i = 0;
    while (i < COUNT(probes) && !same(probes[i].name, probe))
    {
        i++;
    }
    copy(name, length, i < COUNT(probes) ? probes[i].display : NULL);
}

SR_API int getNumberOfCompatibleObjectives(const char* probe)
{
    int count = 0;
    while (probe != NULL && findObjective(count, probe, NULL) != NULL)
    {
        count++;
    }
    return count;
}

SR_API void getCompatibleObjective(int index, const char* probe, char* objective, int length)
{
    const ObjectiveDef* def = probe != NULL ? findObjective(index, probe, NULL) : NULL;
    copy(objective, length, def != NULL ? def->name : NULL);
}

SR_API void getObjectiveDisplayName(const char* objective, char* name, int length)
{
    const ObjectiveDef* def = findObjective(0, NULL, objective);
    copy(name, length, def != NULL ? def->display : NULL);
}

// property: 0 scan range X, 1 scan range Y, 2 focal length, 3 optical path length; 0 when unknown.
SR_API int getObjectivePropertyInt(const char* objective, int property)
{
    const ObjectiveDef* def = findObjective(0, NULL, objective);
    return def != NULL && property >= 0 && property < 4 ? def->property[property] : 0;
}
