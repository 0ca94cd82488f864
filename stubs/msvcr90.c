/*
 * Stand-in for the Visual C++ runtime (msvcr90) and the C++ library that the module's native
 * half called: only the functions that the module calls. The module keeps native pointers in
 * 4 bytes, so its heap lies below 2 GB; strchr and isdigit come from the C library.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <sys/mman.h>

#define HEAP_SIZE (256u << 20)

/* A block's header; while the block is free, next links it into the free list. */
typedef struct block
{
    unsigned int size;
    struct block *next;
} block;

static char *heap, *heap_top;
static block *free_list;

static int heap_ready(void)
{
    uintptr_t address;
    for (address = 0x10000000u; heap == NULL && address + HEAP_SIZE <= 0x80000000u; address += HEAP_SIZE)
    {
        void *region = mmap((void *)address, HEAP_SIZE, PROT_READ | PROT_WRITE,
                            MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (region == (void *)address)
            heap = heap_top = region;
        else if (region != MAP_FAILED)
            munmap(region, HEAP_SIZE);
    }
    return heap != NULL;
}

void *AllocateMemory(unsigned int size)
{
    block **link, *found;
    size = (size + 15u) & ~15u;
    for (link = &free_list; *link != NULL; link = &(*link)->next)
    {
        if ((*link)->size >= size)
        {
            found = *link;
            *link = found->next;
            return found + 1;
        }
    }
    if (!heap_ready() || heap_top + sizeof(block) + size > heap + HEAP_SIZE)
        return NULL;
    found = (block *)heap_top;
    found->size = size;
    heap_top += sizeof(block) + size;
    return found + 1;
}

void FreeMemory(void *memory)
{
    block *freed = (block *)memory - 1;
    if (memory == NULL)
        return;
    freed->next = free_list;
    free_list = freed;
}

void delete(void *memory)
{
    FreeMemory(memory);
}

#define POINTER_KEY ((uintptr_t)0x5a3c96e1u)

void *_encode_pointer(void *pointer)
{
    return (void *)((uintptr_t)pointer ^ POINTER_KEY);
}

void *_decode_pointer(void *pointer)
{
    return (void *)((uintptr_t)pointer ^ POINTER_KEY);
}

void _cexit(void)
{
    fflush(NULL);
}

/* std::string: the text in place while it fits in 15 characters and a terminator. */
typedef struct string
{
    union
    {
        char buffer[16];
        char *pointer;
    } text;
    unsigned int size;
    unsigned int capacity;
} string;

const char *StringCStr(const string *self)
{
    return self->capacity > 15u ? self->text.pointer : self->text.buffer;
}
