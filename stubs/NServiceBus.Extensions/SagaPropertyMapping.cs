// Stand-in for the NServiceBus 8+ members that the served NServiceBus 7.0.1 lacks: mapping one saga property to several messages (MapSaga ... ToMessage).
using System.Linq.Expressions;

namespace NServiceBus;

public static class SagaPropertyMapperExtensions
{
    /// <summary>Names the saga data property that the messages mapped next correlate with.</summary>
    public static CorrelatedSagaPropertyMapper<TSagaData> MapSaga<TSagaData>(this SagaPropertyMapper<TSagaData> mapper, Expression<Func<TSagaData, object>> sagaProperty)
        where TSagaData : class, IContainSagaData
        => new(mapper, sagaProperty);
}

/// <summary>
/// Maps each message's property to the one saga property, through 7.0.1's
/// ConfigureMapping(message property).ToSaga(saga property).
/// </summary>
public class CorrelatedSagaPropertyMapper<TSagaData> where TSagaData : class, IContainSagaData
{
    readonly SagaPropertyMapper<TSagaData> mapper;
    readonly Expression<Func<TSagaData, object>> sagaProperty;

    public CorrelatedSagaPropertyMapper(SagaPropertyMapper<TSagaData> mapper, Expression<Func<TSagaData, object>> sagaProperty)
    {
        this.mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        this.sagaProperty = sagaProperty ?? throw new ArgumentNullException(nameof(sagaProperty));
    }

    public CorrelatedSagaPropertyMapper<TSagaData> ToMessage<TMessage>(Expression<Func<TMessage, object>> messageProperty)
    {
        mapper.ConfigureMapping(messageProperty).ToSaga(sagaProperty);
        return this;
    }
}
