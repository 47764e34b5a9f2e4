/*
 * Handles broker request/response messages that ask for command execution. A single request is
 * checked for the ACE domain, turned into an AcsCommandContext and run through ICommandService,
 * and the AcsCommandResult is mapped with AutoMapper into a CommandExecutionResponse that is sent
 * back as the reply. A bulk request passes the same checks but is never executed; it always gets a
 * fixed not-supported answer. A request with no message, or for another domain, gets no reply at
 * all.
 */
using System;
using System.Threading.Tasks;
using AutoMapper;
using Ixdalin.Ace.Api.Models;
using Ixdalin.Ace.Api.Services.Commands;
using Ixdalin.MessageBroker.Contracts.RequestResponse.Commands;
using MassTransit;
using Microsoft.Extensions.Logging;

namespace Ixdalin.Ace.Api.Consumers
{
    public class CommandExecutionConsumer : IConsumer<ICommandExecutionRequest>, IConsumer<IBulkCommandExecutionRequest>
    {
        private readonly ILogger<CommandExecutionConsumer> _logger;
        private readonly IMapper _mapper;
        private readonly ICommandService _commandService;

        public CommandExecutionConsumer(ILogger<CommandExecutionConsumer> logger, IMapper mapper, ICommandService commandService)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            _commandService = commandService ?? throw new ArgumentNullException(nameof(commandService));
        }

        public async Task Consume(ConsumeContext<ICommandExecutionRequest> context)
        {
            ICommandExecutionRequest message = context?.Message;

            // A null context or message ends the call without a reply.
            if (message == null)
            {
                return;
            }

            // Only the exact, case-sensitive domain id "ACE" is served; any other value, null
            // included, is logged with the correlation id and dropped with no reply.
            if (message.DomainId != "ACE")
            {
                _logger.LogWarning("{0} Ignoring request for command execution of domain '{1}'!", context.CorrelationId, message.DomainId);

                return;
            }

            // Exceptions from building the context or executing the command are not caught here
            // and leave this method.
            AcsCommandResult result = await HandleRequestAsync(message);
            var response = _mapper.Map<CommandExecutionResponse>(result);

            await context.RespondAsync<ICommandExecutionResponse>(response);
        }

        public async Task Consume(ConsumeContext<IBulkCommandExecutionRequest> context)
        {
            IBulkCommandExecutionRequest message = context?.Message;

            if (message == null)
            {
                return;
            }

            if (message.DomainId != "ACE")
            {
                _logger.LogWarning("{0} Ignoring request for command execution of domain '{1}'!", context.CorrelationId, message.DomainId);

                return;
            }

            // Whatever the bulk message holds, the reply has one entry with ErrorCode 501 and
            // Success false, built through the same mapping as single replies.
            var result = new AcsCommandResult
            {
                Success = false,
                ErrorCode = 501,
                ErrorMessage = "Command execution for multiple commands not supported."
            };

            var response = new BulkCommandExecutionResponse
            {
                Responses = new [] { _mapper.Map<CommandExecutionResponse>(result) }
            };

            await context.RespondAsync<IBulkCommandExecutionResponse>(response);
        }

        private async Task<AcsCommandResult> HandleRequestAsync(ICommandExecutionRequest request)
        {
            _logger.LogInformation("Command execution request retrieved with command type {0} for device {1}", request.CommandTypeId, request.DeviceId);

            // UserContext is dereferenced without a check. The AcsCommandContext constructor
            // throws ArgumentException when the command type, device, user name or workstation
            // name is null or empty, so an invalid request fails here before any command is sent.
            var context = new AcsCommandContext(request.CommandTypeId, request.DeviceId, request.UserContext.UserName,
                request.UserContext.WorkstationName,
                request.IssuedAt, request.ExpireAfter, request.Parameters);

            AcsCommandResult result = await _commandService.ExecuteCommandAsync(context);

            _logger.LogInformation("Result command execution request: Success: {0}, ErrorCode: {1}, Error Message: {2}", result.Success, result.ErrorCode, 
                result.ErrorMessage);

            return result;
        }

        /// <summary>
        /// Private reply type, so the bulk answer can be sent as IBulkCommandExecutionResponse.
        /// </summary>
        private class BulkCommandExecutionResponse : IBulkCommandExecutionResponse
        {
            public System.Collections.Generic.IEnumerable<ICommandExecutionResponse> Responses { get; set; }
        }
    }
}
