/*
 * Stand-in for the native ModbusLibrary.dll that ModbusClient.cs, ModbusServer.cs and Modbus.cs
 * import. It exports the entry points they declare and hands the Modbus TCP work on to Debian's
 * libmodbus. Error codes are those of Modbus.Chyby; coil and register numbers are 1-based.
 */
#include <errno.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/select.h>
#include <sys/socket.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <modbus/modbus.h>

enum {
    NO_ERRORS = 0, EC_NEW_PARAMETERS = 1, ES_NEW_PARAMETERS = 2, EC_CONNECT_CONNECTED = 6,
    EC_CONNECT_PROBLEM = 7, EC_DISCONNECT_DISCONNECTED = 8, EC_SENDING_DISCONNECTED = 9,
    EC_SENDING_PROBLEM = 10, EC_READING_PROBLEM = 12, EC_REQUEST_EXCEPTION = 13,
    ES_ESTABLISH_SOCKET = 14, ES_ESTABLISH_RUNNING = 16, ES_ESTABLISH_NAMING = 17,
    ES_ESTABLISH_LISTENING = 18, ES_ESTABLISH_TREAD = 19, ES_SHUTDOWN_STOPPED = 25,
    EC_SERVER_ERROR_FUNCCODE = 32, EC_SERVER_ERROR_ADDRESS = 33, EC_SERVER_ERROR_DATA = 34,
    EC_SERVER_ERROR_EXECUTION = 35, EC_PARSE_ERROR = 40
};

typedef struct {
    modbus_t *ctx;
    pthread_mutex_t lock;
    bool connected;
    int error;
} Client;

typedef struct {
    uint16_t port, max_clients;
    modbus_mapping_t *map;
    pthread_mutex_t lock;
    pthread_t thread;
    int listener;
    int *sockets;
    volatile bool running;
    int error;
} Server;

const char *GetErrorMessage(uint16_t code)
{
    switch (code) {
    case 0: return "No errors.";
    case 1: return "Client: invalid parameters.";
    case 2: return "Server: invalid parameters.";
    case 3: return "Library: initialization failed.";
    case 4: return "Client: invalid host address.";
    case 5: return "Client: socket cannot be created.";
    case 6: return "Client: already connected.";
    case 7: return "Client: connection to the server failed.";
    case 8: return "Client: not connected, nothing to disconnect.";
    case 9: return "Client: not connected, request not sent.";
    case 10: return "Client: request could not be sent.";
    case 11: return "Client: disconnected while reading the answer.";
    case 12: return "Client: answer could not be read.";
    case 13: return "Client: invalid request.";
    case 14: return "Server: socket cannot be created.";
    case 16: return "Server: already running.";
    case 17: return "Server: port cannot be bound.";
    case 18: return "Server: cannot listen on the port.";
    case 19: return "Server: serving thread cannot be started.";
    case 20: return "Server: connection cannot be accepted.";
    case 21: return "Server: connection lost while sending.";
    case 22: return "Server: answer could not be sent.";
    case 23: return "Server: connection lost while reading.";
    case 24: return "Server: request could not be read.";
    case 25: return "Server: not running, nothing to shut down.";
    case 26: return "Server: exception in the answer.";
    case 27: return "Server: exception in the request.";
    case 28: return "Server: client disconnected.";
    case 29: return "Client: unknown exception in the answer.";
    case 30: return "Client: server disconnected.";
    case 31: return "Client: server reported an error.";
    case 32: return "Client: server reported an illegal function.";
    case 33: return "Client: server reported an illegal data address.";
    case 34: return "Client: server reported an illegal data value.";
    case 35: return "Client: server failed to execute the request.";
    case 40: return "Client: answer could not be parsed.";
    case 100: return "Object is not created properly.";
    default: return "Unknown error.";
    }
}

/* ---------------------------------------------------------------- client */

static int client_result(Client *c, int rc)
{
    if (rc >= 0) return c->error = NO_ERRORS;
    switch (errno) {
    case EMBXILFUN: return c->error = EC_SERVER_ERROR_FUNCCODE;
    case EMBXILADD: return c->error = EC_SERVER_ERROR_ADDRESS;
    case EMBXILVAL: return c->error = EC_SERVER_ERROR_DATA;
    case EMBXSFAIL: return c->error = EC_SERVER_ERROR_EXECUTION;
    case EMBMDATA: case EINVAL: return c->error = EC_REQUEST_EXCEPTION;
    case EMBBADDATA: case EMBBADEXC: case EMBUNKEXC: case EMBBADSLAVE: case EMBBADCRC:
        return c->error = EC_PARSE_ERROR;
    case ETIMEDOUT: return c->error = EC_READING_PROBLEM;
    default: return c->error = EC_SENDING_PROBLEM;
    }
}

/* A handle is used from several threads at once (a window's loop and its buttons, the web
 * server's handlers), so every call holds the handle's lock. A request needs a connection. */
static bool request_begin(Client *c)
{
    pthread_mutex_lock(&c->lock);
    if (c->connected) return true;
    c->error = EC_SENDING_DISCONNECTED;
    return false;
}

static int request_end(Client *c, int error)
{
    pthread_mutex_unlock(&c->lock);
    return error;
}

#define REQUEST(c, call) request_end(c, request_begin(c) ? client_result(c, call) : c->error)

Client *NewClient(const char *ip, uint16_t port)
{
    struct in_addr address;
    if (ip == NULL || inet_pton(AF_INET, ip, &address) != 1) return NULL;
    Client *c = calloc(1, sizeof(Client));
    c->ctx = modbus_new_tcp(ip, port);
    pthread_mutex_init(&c->lock, NULL);
    return c;
}

int LastClientError(Client *c) { return c ? c->error : EC_NEW_PARAMETERS; }

int ConnectClient(Client *c)
{
    pthread_mutex_lock(&c->lock);
    if (c->connected)
        c->error = EC_CONNECT_CONNECTED;
    else if (modbus_connect(c->ctx) != 0)
        c->error = EC_CONNECT_PROBLEM;
    else {
        c->connected = true;
        c->error = NO_ERRORS;
    }
    return request_end(c, c->error);
}

int DisconnectClient(Client *c)
{
    pthread_mutex_lock(&c->lock);
    if (!c->connected)
        c->error = EC_DISCONNECT_DISCONNECTED;
    else {
        modbus_close(c->ctx);
        c->connected = false;
        c->error = NO_ERRORS;
    }
    return request_end(c, c->error);
}

int DestroyClient(Client *c)
{
    if (c->connected) modbus_close(c->ctx);
    modbus_free(c->ctx);
    pthread_mutex_destroy(&c->lock);
    free(c);
    return NO_ERRORS;
}

int WriteCoil(Client *c, uint16_t number, int stateon)
{
    return REQUEST(c, modbus_write_bit(c->ctx, number - 1, stateon ? 1 : 0));
}

int ReadCoil(Client *c, uint16_t number, bool *stateon)
{
    uint8_t bit = 0;
    int error = REQUEST(c, modbus_read_bits(c->ctx, number - 1, 1, &bit));
    *stateon = bit != 0;
    return error;
}

int WriteHoldingRegister(Client *c, uint16_t number, uint16_t value)
{
    return REQUEST(c, modbus_write_register(c->ctx, number - 1, value));
}

int ReadHoldingRegister(Client *c, uint16_t number, uint16_t *value)
{
    return REQUEST(c, modbus_read_registers(c->ctx, number - 1, 1, value));
}

/* A bool buffer of the caller holds one byte per item, as libmodbus writes bits. */
int ReadCoils(Client *c, uint16_t from, uint16_t count, uint8_t **stateons)
{
    return REQUEST(c, modbus_read_bits(c->ctx, from - 1, count, *stateons));
}

int ReadDiscreteInputs(Client *c, uint16_t from, uint16_t count, uint8_t **stateons)
{
    return REQUEST(c, modbus_read_input_bits(c->ctx, from - 1, count, *stateons));
}

int ReadHoldingRegisters(Client *c, uint16_t from, uint16_t count, uint16_t **values)
{
    return REQUEST(c, modbus_read_registers(c->ctx, from - 1, count, *values));
}

int ReadInputRegisters(Client *c, uint16_t from, uint16_t count, uint16_t **values)
{
    return REQUEST(c, modbus_read_input_registers(c->ctx, from - 1, count, *values));
}

/* A marshalled bool[] arrives with four bytes per item. */
int WriteCoils(Client *c, uint16_t from, uint16_t count, const int32_t *stateons)
{
    uint8_t *bits = malloc(count ? count : 1);
    for (int i = 0; i < count; i++) bits[i] = stateons[i] != 0;
    int error = REQUEST(c, modbus_write_bits(c->ctx, from - 1, count, bits));
    free(bits);
    return error;
}

int WriteHoldingRegisters(Client *c, uint16_t from, uint16_t count, const uint16_t *values)
{
    return REQUEST(c, modbus_write_registers(c->ctx, from - 1, count, values));
}

/* ---------------------------------------------------------------- server */

Server *NewServer(uint16_t port, uint16_t max_clients, uint16_t n_discrete_inputs, uint16_t n_coils,
                  uint16_t n_input_registers, uint16_t n_holding_registers)
{
    if (max_clients == 0) return NULL;
    Server *s = calloc(1, sizeof(Server));
    s->port = port;
    s->max_clients = max_clients;
    s->map = modbus_mapping_new(n_coils, n_discrete_inputs, n_holding_registers, n_input_registers);
    s->sockets = malloc(max_clients * sizeof(int));
    for (int i = 0; i < max_clients; i++) s->sockets[i] = -1;
    s->listener = -1;
    pthread_mutex_init(&s->lock, NULL);
    return s;
}

int LastServerError(Server *s) { return s ? s->error : ES_NEW_PARAMETERS; }

/* Accepts up to max_clients connections and answers their requests from the tables. */
static void *serve(void *arg)
{
    Server *s = arg;
    modbus_t *ctx = modbus_new_tcp(NULL, s->port);
    uint8_t query[MODBUS_TCP_MAX_ADU_LENGTH];
    while (s->running) {
        fd_set ready;
        int top = s->listener;
        struct timeval tick = {0, 50000};
        FD_ZERO(&ready);
        FD_SET(s->listener, &ready);
        for (int i = 0; i < s->max_clients; i++)
            if (s->sockets[i] >= 0) {
                FD_SET(s->sockets[i], &ready);
                if (s->sockets[i] > top) top = s->sockets[i];
            }
        if (select(top + 1, &ready, NULL, NULL, &tick) <= 0) continue;
        if (FD_ISSET(s->listener, &ready)) {
            int fd = accept(s->listener, NULL, NULL), i = 0;
            while (i < s->max_clients && s->sockets[i] >= 0) i++;
            if (i < s->max_clients) s->sockets[i] = fd;
            else if (fd >= 0) close(fd);
        }
        for (int i = 0; i < s->max_clients; i++) {
            if (s->sockets[i] < 0 || !FD_ISSET(s->sockets[i], &ready)) continue;
            modbus_set_socket(ctx, s->sockets[i]);
            int length = modbus_receive(ctx, query);
            if (length > 0) {
                pthread_mutex_lock(&s->lock);
                modbus_reply(ctx, query, length, s->map);
                pthread_mutex_unlock(&s->lock);
            } else if (length < 0) {
                close(s->sockets[i]);
                s->sockets[i] = -1;
            }
        }
    }
    modbus_free(ctx);
    return NULL;
}

int EstablishServer(Server *s)
{
    struct sockaddr_in address = {0};
    int yes = 1;
    if (s->running) return s->error = ES_ESTABLISH_RUNNING;
    s->listener = socket(AF_INET, SOCK_STREAM, 0);
    if (s->listener < 0) return s->error = ES_ESTABLISH_SOCKET;
    setsockopt(s->listener, SOL_SOCKET, SO_REUSEADDR, &yes, sizeof(yes));
    address.sin_family = AF_INET;
    address.sin_port = htons(s->port);
    address.sin_addr.s_addr = htonl(INADDR_ANY);
    s->error = NO_ERRORS;
    if (bind(s->listener, (struct sockaddr *)&address, sizeof(address)) != 0)
        s->error = ES_ESTABLISH_NAMING;
    else if (listen(s->listener, s->max_clients) != 0)
        s->error = ES_ESTABLISH_LISTENING;
    else {
        s->running = true;
        if (pthread_create(&s->thread, NULL, serve, s) != 0) {
            s->running = false;
            s->error = ES_ESTABLISH_TREAD;
        }
    }
    if (s->error != NO_ERRORS) {
        close(s->listener);
        s->listener = -1;
    }
    return s->error;
}

int ShutdownServer(Server *s)
{
    if (!s->running) return s->error = ES_SHUTDOWN_STOPPED;
    s->running = false;
    pthread_join(s->thread, NULL);
    close(s->listener);
    s->listener = -1;
    for (int i = 0; i < s->max_clients; i++)
        if (s->sockets[i] >= 0) {
            close(s->sockets[i]);
            s->sockets[i] = -1;
        }
    return s->error = NO_ERRORS;
}

int DestroyServer(Server *s)
{
    if (s->running) ShutdownServer(s);
    modbus_mapping_free(s->map);
    pthread_mutex_destroy(&s->lock);
    free(s->sockets);
    free(s);
    return NO_ERRORS;
}

/* The owner's side of the tables: inputs in, what clients wrote out. */
int ChangeData(Server *s, const bool *discrete_inputs, const uint16_t *input_registers, bool **coils,
               uint16_t **holding_registers)
{
    modbus_mapping_t *m = s->map;
    pthread_mutex_lock(&s->lock);
    for (int i = 0; i < m->nb_input_bits; i++) m->tab_input_bits[i] = discrete_inputs[i];
    if (input_registers)
        memcpy(m->tab_input_registers, input_registers, m->nb_input_registers * sizeof(uint16_t));
    for (int i = 0; i < m->nb_bits; i++) (*coils)[i] = m->tab_bits[i] != 0;
    memcpy(*holding_registers, m->tab_registers, m->nb_registers * sizeof(uint16_t));
    pthread_mutex_unlock(&s->lock);
    return s->error = NO_ERRORS;
}
